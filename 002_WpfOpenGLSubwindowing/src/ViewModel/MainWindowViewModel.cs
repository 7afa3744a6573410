/*
 * Binds the WPF UI to an OpenGLInstance renderer whose lifetime follows the GL control: OnLoadGL
 * creates it, OnRender draws it each frame, and after ClosingGLCommand sets a flag the next
 * OnRender disposes it and unsubscribes. The color properties read and write single channels of
 * the renderer's background color, reporting 1.0 while no renderer exists. SelectedDrawType and
 * EnableAxisLinesCommand forward display settings to the renderer. LoadModel sends one file path
 * to both this renderer and the main window's secondary instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Wpf;
using System;
using System.Collections.Generic;
using System.Threading;
using WpfOpenGLSubwindowingClasses.Camera;
using WpfOpenGLSubwindowingClasses.Renderer;
using Color4 = OpenTK.Mathematics.Color4;

namespace WpfOpenGLSubwindowing.ViewModel;

public class MainWindowViewModel : ObservableObject
{
    public MainWindow? MainWindowInstance { get; set; }

    public float? ColorR
    {
        get => _renderer?.BackgroundColor.R ?? 1.0f;
        set
        {
            // Ignored while no renderer exists, for a null value, or when the channel already
            // matches, so change notification fires only on a real change. The Color4 is rebuilt
            // with just red replaced; the other three setters follow the same pattern for their
            // channel.
            if (_renderer == null || value == null || _renderer.BackgroundColor.R == value) return;

            _renderer.BackgroundColor = new Color4((float)value, _renderer.BackgroundColor.G, _renderer.BackgroundColor.B, _renderer.BackgroundColor.A);
            OnPropertyChanged(nameof(ColorR));
        }
    }
    public float? ColorG
    {
        get => _renderer?.BackgroundColor.G ?? 1.0f;
        set
        {
            if (_renderer == null || value == null || _renderer.BackgroundColor.G == value) return;

            _renderer.BackgroundColor = new Color4(_renderer.BackgroundColor.R, (float)value, _renderer.BackgroundColor.B, _renderer.BackgroundColor.A);
            OnPropertyChanged(nameof(ColorG));
        }
    }
    public float? ColorB
    {
        get => _renderer?.BackgroundColor.B ?? 1.0f;
        set
        {
            if (_renderer == null || value == null || _renderer.BackgroundColor.B == value) return;

            _renderer.BackgroundColor = new Color4(_renderer.BackgroundColor.R, _renderer.BackgroundColor.G, (float)value, _renderer.BackgroundColor.A);
            OnPropertyChanged(nameof(ColorB));
        }
    }
    public float? ColorA
    {
        get => _renderer?.BackgroundColor.A ?? 1.0f;
        set
        {
            if (_renderer == null || value == null || _renderer.BackgroundColor.A == value) return;

            _renderer.BackgroundColor = new Color4(_renderer.BackgroundColor.R, _renderer.BackgroundColor.G, _renderer.BackgroundColor.B, (float)value);
            OnPropertyChanged(nameof(ColorA));
        }
    }

    public IRelayCommand<GLWpfControl> ClosingGLCommand { get; }
    public IRelayCommand LoadModelCommand { get; }
    public IRelayCommand EnableAxisLinesCommand { get; }

    public int ViewportWidth { get; set; } = 1280;
    public int ViewportHeight { get; set; } = 720;
    public string Title { get; set; } = "WpfOpenGLSubwindowing";

    public PrimitiveType SelectedDrawType
    {
        get => _selectedDrawType;
        set 
        { 
            _selectedDrawType = value;

            // The value is stored even without a renderer, but only passed to SetPolygonMode when
            // one exists.
            _renderer?.SetPolygonMode(SelectedDrawType);
        }
    }

    /// <summary>
    /// Choices offered for SelectedDrawType; Triangles is also the initial selection.
    /// </summary>
    public List<PrimitiveType> DrawTypes { get; } = new List<PrimitiveType>()
    {
        PrimitiveType.Triangles,
        PrimitiveType.Lines,
        PrimitiveType.Points
        
    };

    private OpenGLInstance? _renderer;
    private GLWpfControl? _view;
    private bool _disposeRequested;
    private CancellationTokenSource _rCTS = new CancellationTokenSource();

    private PrimitiveType _selectedDrawType = PrimitiveType.Triangles;

    public MainWindowViewModel()
    {
        // Closing only raises a flag; the actual disposal waits for OnRender, which runs inside
        // the control's render callback.
        ClosingGLCommand = new RelayCommand<GLWpfControl>(_ => _disposeRequested = true);
        LoadModelCommand = new RelayCommand(LoadModel);

        EnableAxisLinesCommand = new RelayCommand(() => 
        { 
            // Does nothing before OnLoadGL has created the renderer.
            if (_renderer != null) 
                _renderer.DisplayAxisLines = !_renderer.DisplayAxisLines; 
        });

    }

    // Called when OpenTK GLWpfControl is loaded and created
    public void OnLoadGL(GLWpfControl view)
    {
        // The view is kept so OnRender can later detach itself from its Render event.
        if (view == null) return;

        _view = view;
        _renderer = new OpenGLInstance(
            "Shaders\\BasicShader.vert",
            "Shaders\\BasicShader.frag", 
            "Shaders\\ColorShader.vert", 
            "Shaders\\ColorShader.frag");
    }

    // Called each frame from MainWindow's render callback
    public void OnRender(TimeSpan delta)
    {
        // Both fields are null before OnLoadGL and after disposal, so every later call returns
        // here.
        if (_renderer == null || _view == null)
            return;

        if (_disposeRequested)
        {
            // Disposes the renderer, drops both references and clears the flag, then skips drawing
            // for this frame.
            _renderer.Dispose();
            _renderer = null;
            _view.Render -= OnRender;
            _view = null;

            _disposeRequested = false;
            return;
        }

        _renderer.Render();
    }

    private void LoadModel()
    {
        // This bundled model path is used if the dialog is cancelled; a chosen file replaces it.
        string filepath = "Models/12140_Skull_v3_L2.obj";

        var openFileDialog = new OpenFileDialog();
        if (openFileDialog.ShowDialog() == true)
        {
            filepath = openFileDialog.FileName;
        }

        // The same path is loaded into both views, so the top and bottom windows show the same
        // model.
        _renderer?.LoadModelAsync(filepath, true);

        MainWindowInstance?.SecondaryGLInstance.LoadModelAsync(filepath, true);
    }
}
