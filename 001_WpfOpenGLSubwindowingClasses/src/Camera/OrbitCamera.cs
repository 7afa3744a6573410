/*
 * Keeps a static orbit camera that looks at a target point from a set radius and is driven by WPF
 * mouse events. Initialize derives the radius, pitch and yaw from a start position. Changes made
 * inside the class go through RecalculateCameraPositionAndVectors, which rebuilds Position, the
 * basis vectors and View. The mouse handlers share the drag flag and the last cursor position, so
 * left-button drags rotate the camera and the wheel changes the radius. Projection is rebuilt only
 * when UpdateProjection is called.
 */
using System;
using OpenTK.Mathematics;
using System.Windows;
using System.Windows.Input;

namespace WpfOpenGLSubwindowingClasses.Camera
{
    public static class OrbitCamera
    {
        public static Vector3 Target = Vector3.Zero;
        public static double Yaw = -90.0;
        public static double Pitch = 0.0;

        public static float MouseSensitivity = 0.1f;
        public static float ScrollSpeed = 0.1f;
        public static float Zoom = 45.0f;
        public static float Near = 0.1f;
        public static float Far = 1000.0f;

        public static Vector3 Position = Vector3.Zero;
        public static Vector3 Front = new Vector3(0.0f, 0.0f, -1.0f);
        public static Vector3 Up = Vector3.UnitY;
        public static Vector3 Right = Vector3.UnitX;
        public static Vector3 WorldUp = Vector3.UnitY;

        public static Matrix4 View;
        public static Matrix4 Projection;
        public static Matrix4 ViewMatrix;

        public static float OrbitRadius;
        public static float MinOrbitRadius = 0.1f;
        public static float MaxOrbitRadius = 10000.0f;

        private static double _lastX = 0;
        private static double _lastY = 0;

        public static int Width;
        public static int Height;
        public static bool IsLeftMousePressed;

        public static void Initialize(Vector3 initialPosition, Vector3 worldUp)
        {
            Target = Vector3.Zero;
            WorldUp = worldUp;
            // The radius is the distance from the origin target, floored at 0.1.
            OrbitRadius = (initialPosition - Target).Length;
            if (OrbitRadius < 0.1f) OrbitRadius = 0.1f;
            Vector3 direction = Vector3.Normalize(Target - initialPosition);
            // The angles invert the formula in RecalculateCameraPositionAndVectors. For a start at
            // (0,0,5), direction is (0,0,-1), so Pitch is 0 and Yaw is atan2(-1,0), which is -90.
            // Recalculating then puts Position back at (0,0,5).
            Pitch = MathHelper.RadiansToDegrees(MathF.Asin(direction.Y));
            // Keeping pitch within ±89 stops Front lining up with the default UnitY world up,
            // where the cross product for Right would be zero.
            Pitch = Math.Clamp(Pitch, -89.0, 89.0);
            Yaw = MathHelper.RadiansToDegrees(MathF.Atan2(direction.Z, direction.X));

            RecalculateCameraPositionAndVectors();
        }


        public static void RecalculateCameraPositionAndVectors()
        {
            float yawRad = MathHelper.DegreesToRadians((float)Yaw);
            float pitchRad = MathHelper.DegreesToRadians((float)Pitch);

            Vector3 direction;
            direction.X = MathF.Cos(yawRad) * MathF.Cos(pitchRad);
            direction.Y = MathF.Sin(pitchRad);
            direction.Z = MathF.Sin(yawRad) * MathF.Cos(pitchRad);

            // The direction is a unit vector from the camera toward the target, so stepping back
            // along it by OrbitRadius places the camera on the sphere.
            Position = Target - (direction * OrbitRadius);
            Front = Vector3.Normalize(Target - Position);
            Right = Vector3.Normalize(Vector3.Cross(Front, WorldUp));
            Up = Vector3.Normalize(Vector3.Cross(Right, Front));

            UpdateView();
        }

        public static void UpdateView()
        {
            View = Matrix4.LookAt(Position, Target, Up);

        }

        public static void UpdateProjection(float fov, float aspectRatio)
        {
            // OpenTK takes fov in radians here, not degrees.
            Projection = Matrix4.CreatePerspectiveFieldOfView(fov, aspectRatio, Near, Far);
        }

        public static void MouseDownEvent(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                IsLeftMousePressed = true;
            }
            e.Handled = true;
        }
        public static void MouseMoveEvent(object sender, MouseEventArgs e)
        {
            if (sender is not System.Windows.IInputElement element)
                return;

            // The last position is stored even when not dragging, so a drag measures its first
            // offset from the latest cursor point rather than from an old one.
            Point pos = e.GetPosition(element);
            if (IsLeftMousePressed)
            {
                var xoffset = pos.X - _lastX;
                var yoffset = pos.Y - _lastY;
                ProcessMouseMovement(xoffset, yoffset);
            }

            _lastX = pos.X;
            _lastY = pos.Y;
            e.Handled = true;
        }

        public static void MouseUpEvent(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                IsLeftMousePressed = false;
            }
            e.Handled = true;
        }

        public static void MouseWheelEvent(object sender, MouseWheelEventArgs e)
        {
            ProcessMouseScroll(e.Delta);
            e.Handled = true;
        }

        public static void MouseLostFocusEvent(object sender, RoutedEventArgs _)
        {
            // Clearing the flag on focus loss keeps a release that is never seen from leaving the
            // drag active.
            IsLeftMousePressed = false;
        }

        private static void ProcessMouseMovement(double xoff, double yoff, bool constrainPitch = true)
        {
            xoff *= MouseSensitivity;
            yoff *= MouseSensitivity;

            // With MouseSensitivity 0.1, a 50 pixel move to the right adds 5 degrees of yaw.
            // Screen Y grows downward, so moving the cursor up raises Pitch.
            Yaw += xoff;
            Pitch -= yoff;

            // One step wraps the yaw, so 365 becomes 5; a single jump past 720 would stay out of
            // range.
            if (Yaw > 360.0)
                Yaw -= 360.0;
            else if (Yaw < 0.0)
                Yaw += 360.0;

            if (constrainPitch)
            {
                if (Pitch > 89.0) Pitch = 89.0;
                if (Pitch < -89.0) Pitch = -89.0;
            }

            RecalculateCameraPositionAndVectors();
        }

        private static void ProcessMouseScroll(float yoff)
        {
            // A single forward notch of 120 gives 1 line, which cuts the radius by 0.1 before
            // clamping.
            float zoomDelta = yoff / Mouse.MouseWheelDeltaForOneLine;
            OrbitRadius -= zoomDelta * ScrollSpeed;
            OrbitRadius = Math.Clamp(OrbitRadius, MinOrbitRadius, MaxOrbitRadius);
            RecalculateCameraPositionAndVectors();
        }
    }
}
