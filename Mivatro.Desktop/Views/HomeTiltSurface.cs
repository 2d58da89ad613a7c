/*
 * Tilts a decorator's child in perspective while the pointer moves over the enclosing button. On
 * load it finds the nearest ancestor Button and listens to its mouse and visibility events. Track
 * turns the pointer position into coordinates from -1 to 1, and SetPointer tweens the shared
 * pitch, yaw and lift transforms. The first tilt moves the child into a 3D plane sized to the
 * current layout; ReturnToRest tweens back and then puts the original child back. Size changes,
 * unloading, hiding and enabling ReduceMotion snap to rest at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
namespace Mivatro.Desktop.Views;
/// <summary>
/// Render-only perspective for content inside a button. Its content is moved into a 3D viewport
/// only during motion; pointer tracking on the enclosing button drives the tilt.
/// </summary>
internal sealed class HomeTiltSurface : Decorator
{
    public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(
        nameof(ReduceMotion),
        typeof(bool),
        typeof(HomeTiltSurface),
        new PropertyMetadata(false, PreferenceChanged));
    public bool ReduceMotion { get => (bool)GetValue(ReduceMotionProperty); set => SetValue(ReduceMotionProperty, value); }
    private FrameworkElement? _content;
    private Viewport2DVisual3D? _plane;
    private Viewport3D? _viewport;
    private Button? _button;
    /// <summary>
    /// Original Width and Height of the content, restored when it leaves the plane.
    /// </summary>
    private double _width;
    private double _height;
    /// <summary>
    /// Incremented by every tilt and rest request; a rest completion tears down the plane only if
    /// no later request followed it.
    /// </summary>
    private int _revision;
    private readonly AxisAngleRotation3D _pitch = new(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D _yaw = new(new Vector3D(0, 1, 0), 0);
    private readonly TranslateTransform _lift = new();
    public HomeTiltSurface()
    {
        // Pointer input passes through to the button, so tracking is attached to the button.
        IsHitTestVisible = false;
        Loaded += Attach;
        Unloaded += Detach;
        // Snapping to rest restores the plain child, so the next tilt rebuilds the plane at the
        // new size.
        SizeChanged += (_, _) => ReturnToRest(true);
    }
    private void Attach(object sender, RoutedEventArgs e)
    {
        // Ignores Loaded events from other elements and skips a second hookup while already
        // attached.
        if (!ReferenceEquals(e.OriginalSource, this) || _button != null) return;

        for (DependencyObject? widget = VisualTreeHelper.GetParent(this); widget != null; widget = VisualTreeHelper.GetParent(widget))
        {
            if (widget is Button host)
            {
                _button = host;
                break;
            }
        }

        if (_button == null) return;
        _button.MouseMove += Track;
        _button.MouseLeave += Leave;
        _button.IsVisibleChanged += VisibilityChanged;
    }
    private void Detach(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, this)) return;
        if (_button != null)
        {
            _button.MouseMove -= Track;
            _button.MouseLeave -= Leave;
            _button.IsVisibleChanged -= VisibilityChanged;
        }
        _button = null;
        ReturnToRest(true);
    }
    private static void PreferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true) ((HomeTiltSurface)d).ReturnToRest(true);
    }
    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is false) ReturnToRest(true);
    }
    private void Leave(object sender, MouseEventArgs e) => ReturnToRest(false);
    private void Track(object sender, MouseEventArgs e)
    {
        if (_button is not { IsEnabled: true } || ReduceMotion) return;
        var position = e.GetPosition(_button);
        // Maps the button to -1..1 on each axis; on a 200px-wide button, X = 150 gives 150/200*2-1
        // = 0.5.
        SetPointer(position.X / _button.ActualWidth * 2 - 1, position.Y / _button.ActualHeight * 2 - 1);
    }
    /// <summary>Tilts up to 12 degrees in pitch and 8 in yaw with a 2px lift. Pointer motion updates targets, not layout.</summary>
    internal void SetPointer(double x, double y)
    {
        if (ReduceMotion || ActualWidth <= 0 || ActualHeight <= 0) return;
        if (_plane == null) CreatePlane();
        if (_plane == null) return;
        // Invalidates any pending rest completion so it cannot remove the plane mid-tilt.
        _revision++;
        x = Math.Clamp(x, -1, 1);
        y = Math.Clamp(y, -1, 1);
        // Pulls the point back onto the unit circle only when it lies outside it: the corner (1,
        // 1) has length √2, giving pitch -12/√2 ≈ -8.5 and yaw -8/√2 ≈ -5.7 degrees.
        var length = Math.Max(1, Math.Sqrt(x * x + y * y));
        HomeMotionTween.To(_pitch, AxisAngleRotation3D.AngleProperty, -y / length * 12, 100, false);
        HomeMotionTween.To(_yaw, AxisAngleRotation3D.AngleProperty, -x / length * 8, 100, false);
        HomeMotionTween.To(_lift, TranslateTransform.YProperty, -2, 100, false);
    }
    private void CreatePlane()
    {
        if (Child is not FrameworkElement content) return;
        _content = content;
        _width = content.Width;
        _height = content.Height;
        // The child is detached before it becomes the plane's visual, and its explicit size pins
        // its layout to the current one.
        Child = null;
        content.Width = ActualWidth;
        content.Height = ActualHeight;
        // Keeps the content's DataContext following this decorator while it sits inside the plane.
        BindingOperations.SetBinding(content, DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
        var half = ActualWidth / 2;
        var halfY = ActualHeight / 2;
        // A quad centred on the origin with the element's size, texture (0,0) at its top-left
        // corner, split into two triangles.
        var model = new MeshGeometry3D
        {
            Positions = [new Point3D(-half, halfY, 0), new Point3D(-half, -halfY, 0), new Point3D(half, -halfY, 0), new Point3D(half, halfY, 0)],
            TextureCoordinates = [new System.Windows.Point(0, 0), new System.Windows.Point(0, 1), new System.Windows.Point(1, 1), new System.Windows.Point(1, 0)],
            TriangleIndices = [0, 1, 2, 0, 2, 3]
        };
        var material = new DiffuseMaterial(Brushes.White);
        // Marks the material as the surface the hosted visual is drawn onto.
        Viewport2DVisual3D.SetIsVisualHostMaterial(material, true);
        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(_pitch));
        group.Children.Add(new RotateTransform3D(_yaw));
        _plane = new Viewport2DVisual3D { Geometry = model, Material = material, Transform = group, Visual = content };
        _viewport = new Viewport3D
        {
            IsHitTestVisible = false,
            ClipToBounds = false,
            Width = ActualWidth,
            Height = ActualHeight,
            RenderTransform = _lift,
            Camera = new PerspectiveCamera(new Point3D(0, 0, half / Math.Tan(17.5 * Math.PI / 180)), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 35)
        };
        // White ambient light lets the material show without shading.
        _viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(System.Windows.Media.Colors.White) });
        _viewport.Children.Add(_plane);
        Child = _viewport;
    }
    /// <summary>A revision check ignores stale completions; returning to rest restores the original content.</summary>
    internal void ReturnToRest(bool immediate)
    {
        // Captured so the completion can tell whether a newer request has started since.
        var revision = ++_revision;
        HomeMotionTween.To(_pitch, AxisAngleRotation3D.AngleProperty, 0, 200, immediate);
        HomeMotionTween.To(_yaw, AxisAngleRotation3D.AngleProperty, 0, 200, immediate);
        // Only the lift tween carries the completion; when immediate is set, it runs before this
        // method returns.
        HomeMotionTween.To(_lift, TranslateTransform.YProperty, 0, 200, immediate, () =>
        {
            if (revision != _revision || _content == null || _plane == null) return;
            // Releases the content from the plane before it is restored as the child.
            _plane.Visual = null;
            Child = null;
            _content.Width = _width;
            _content.Height = _height;
            BindingOperations.ClearBinding(_content, DataContextProperty);
            Child = _content;
            _plane = null;
            _viewport = null;
            _content = null;
        });
    }
}
