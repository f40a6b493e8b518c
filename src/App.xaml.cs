using System.Windows;

namespace BelnoVo.Installer;

public partial class App : Application
{
}
