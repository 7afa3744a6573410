using System.Windows;

namespace WpfOpenGLSubwindowing;

public partial class App : Application
{
}
