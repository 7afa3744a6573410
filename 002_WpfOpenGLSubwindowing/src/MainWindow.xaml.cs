/*
 * Hosts two OpenGL views in one window: an OpenTK GLWpfControl whose render and load events are
 * forwarded to MainWindowViewModel, and a second OpenGLInstance placed in an OpenGlHwndHost inside
 * HwndSecondGrid. The constructor fills public delegate fields that the private event handlers
 * invoke, so drawing and camera input run in the view model and OrbitCamera. Resizing converts the
 * control's size to device pixels for OrbitCamera's projection, and closing shuts down both
 * instances.
 */
using System;
using System.Windows;
using OpenTK.Wpf;
using WpfOpenGLSubwindowing.ViewModel;
using WpfOpenGLSubwindowingClasses.Camera;
using WpfOpenGLSubwindowingClasses.Controls;
using WpfOpenGLSubwindowingClasses.Renderer;

namespace WpfOpenGLSubwindowing;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private OpenGlHwndHost _hostTop;
    private OpenGlHwndHost _hostBottom;
    private OpenGLInstance _glTop;
    public OpenGLInstance SecondaryGLInstance;

    public MainWindow()
    {
        InitializeComponent();

        // The rest of setup depends on InitializeComponent having set a MainWindowViewModel as
        // DataContext; otherwise the control is never started and the handler fields stay null.
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        // Gives the view model a way back to this window so LoadModel can reach
        // SecondaryGLInstance.
        viewModel.MainWindowInstance = this;
        this.Render = viewModel.OnRender;
        this.LoadedHandler = viewModel.OnLoadGL;
        this.MouseDownHandler = OrbitCamera.MouseDownEvent;
        this.MouseMoveHandler = OrbitCamera.MouseMoveEvent;
        this.MouseUpHandler = OrbitCamera.MouseUpEvent;
        this.MouseWheelHandler = OrbitCamera.MouseWheelEvent;
        this.MouseLostFocusHandler = OrbitCamera.MouseLostFocusEvent;

        // Requests an OpenGL 4.6 context with 16 multisampling samples; RenderContinuously makes
        // the control raise Render every frame.
        var settings = new OpenTK.Wpf.GLWpfControlSettings
        {
            MajorVersion = 4,
            MinorVersion = 6,
            Samples = 16
        };
        OpenTkControl.Start(settings);
        OpenTkControl.RenderContinuously = true;

        // The bottom view gets its own OpenGLInstance with the same shader pairs as the view
        // model's renderer.
        SecondaryGLInstance = new OpenGLInstance("Shaders\\BasicShader.vert", "Shaders\\BasicShader.frag", "Shaders\\ColorShader.vert", "Shaders\\ColorShader.frag");
        _hostBottom = new OpenGlHwndHost(SecondaryGLInstance) { ShareResourcesWithFirst = true };

        HwndSecondGrid.Children.Add(_hostBottom);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // The command only sets a flag, so the view model's renderer is disposed on its next
        // OnRender call rather than here.
        _glTop?.Close();
        SecondaryGLInstance?.Close();
        (DataContext as MainWindowViewModel)?.ClosingGLCommand.Execute(OpenTkControl);
    }

    public Action<TimeSpan> Render;
    public Action<GLWpfControl> LoadedHandler;
    public Action<object, System.Windows.Input.MouseButtonEventArgs> MouseDownHandler;
    public Action<object, System.Windows.Input.MouseEventArgs> MouseMoveHandler;
    public Action<object, System.Windows.Input.MouseButtonEventArgs> MouseUpHandler;
    public Action<object, System.Windows.Input.MouseWheelEventArgs> MouseWheelHandler;
    public Action<object, RoutedEventArgs> MouseLostFocusHandler;
    public Action<object, SizeChangedEventArgs> SizeChangedHandler;

    private void OpenTkControl_Render(TimeSpan obj)
    {
        Render.Invoke(obj);
    }

    private void OpenTkControl_Loaded(object sender, RoutedEventArgs e)
    {
        LoadedHandler.Invoke(OpenTkControl);
    }

    private void OpenTkControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        MouseDownHandler.Invoke(sender, e);
    }

    private void OpenTkControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        MouseMoveHandler.Invoke(sender, e);
    }

    private void OpenTkControl_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        MouseUpHandler.Invoke(sender, e);
    }
    private void OpenTkControl_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        MouseWheelHandler.Invoke(sender, e);
    }
    private void OpenTkControl_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        MouseLostFocusHandler.Invoke(sender, e);
    }

    private void OpenTkControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Converts the new size from device-independent units to device pixels; with no
        // presentation source the scale stays 1. For example 800 by 600 at 150% scaling gives 1200
        // by 900 pixels and an aspect of 1.333.
        var visual = sender as System.Windows.Media.Visual ?? Application.Current.MainWindow;

        double scaleX = 1.0;
        double scaleY = 1.0;

        var source = PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget != null)
        {
            scaleX = source.CompositionTarget.TransformToDevice.M11;
            scaleY = source.CompositionTarget.TransformToDevice.M22;
        }

        // Clamping to at least 1 keeps the aspect division defined when the control collapses to
        // zero size.
        int width = Math.Max(1, (int)Math.Round(e.NewSize.Width * scaleX));
        int height = Math.Max(1, (int)Math.Round(e.NewSize.Height * scaleY));

        OrbitCamera.Width = width;
        OrbitCamera.Height = height;
        float aspect = height > 0 ? (float)width / height : 1.0f;

        // Zoom is held in degrees and converted to radians as the projection's field of view.
        OrbitCamera.UpdateProjection(OpenTK.Mathematics.MathHelper.DegreesToRadians(OrbitCamera.Zoom), aspect);
    }
}
