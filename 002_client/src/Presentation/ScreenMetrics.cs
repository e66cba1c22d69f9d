using System;

namespace EltaTia.Client.Presentation;

/// <summary>
/// The window's size in screen pixels, and how far in from each edge the safe
/// area starts.
/// </summary>
public readonly struct ScreenFrame
{
    public readonly float Width, Height;
    public readonly float Left, Right, Bottom, Top;

    public ScreenFrame(float width, float height, float left, float right, float bottom, float top)
    {
        Width = width; Height = height;
        Left = left; Right = right; Bottom = bottom; Top = top;
    }
}

/// <summary>A camera, as state — pitch, field of view, how far it stands off and what it looks at.</summary>
public readonly struct CameraPose
{
    public readonly float Pitch, Fov, Distance, LookX, LookY;
    public CameraPose(float pitch, float fov, float distance, float lookX, float lookY)
    {
        Pitch = pitch; Fov = fov; Distance = distance; LookX = lookX; LookY = lookY;
    }

    /// <summary>
    /// Eye = look point minus Distance along the forward vector (0, sin, cos). The up vector is
    /// perpendicular to it.
    /// </summary>
    private float P => Pitch * (float)Math.PI / 180f;
    public float X => LookX;
    public float Y => LookY - (float)Math.Sin(P) * Distance;
    public float Z => -(float)Math.Cos(P) * Distance;
    internal float UpY => (float)Math.Cos(P);
    internal float UpZ => -(float)Math.Sin(P);
    internal float FwdY => (float)Math.Sin(P);
    internal float FwdZ => (float)Math.Cos(P);
    /// <summary>
    /// Half the field of view in radians: fov·π/360.
    /// </summary>
    internal float TanHalfFov => (float)Math.Tan(Fov * Math.PI / 360d);
}

/// <summary>
/// The one place a world point is turned into a screen point and back.
///
/// The vertical scale is `height / 2 / tan(fov/2) / depth` on both axes, so the
/// board keeps its proportions as the window changes.
/// </summary>
public sealed class CameraRig
{
    /// <summary>The angle the eyes are held at: the game as played. The high end
    /// of <see cref="CameraState.Tilt"/>.</summary>
    public const float TablePitch = 45f;

    /// <summary>The field of view at the table angle.</summary>
    public const float TableFov = 35f;

    /// <summary>Straight down over the board, where a card is worth reading. The
    /// low end of <see cref="CameraState.Tilt"/>.</summary>
    public const float TopPitch = 0f;
    public const float TopFov = 20f;

    public const float FullZoomDistance = 0.5f;
    public const float FitPadding = 0.2f;

    private readonly BoardBounds _bounds;
    private readonly ScreenFrame _frame;

    private float _fitDistance;
    private float _fitOffsetY;
    private float _fitTilt = float.NaN;

    public CameraRig(BoardBounds bounds, ScreenFrame frame)
    {
        _bounds = bounds;
        _frame = frame;
    }

    public BoardBounds Bounds => _bounds;
    public ScreenFrame Frame => _frame;

    public CameraPose PoseFor(CameraState s)
    {
        Fit(s.Tilt, out var fitDistance, out var offsetY);

        // Tilt 0 is straight down at fov 20, tilt 1 is the table's 45° at fov 35, and 0.5 gives
        // 22.5° at 27.5.
        var pitch = TopPitch + (TablePitch - TopPitch) * s.Tilt;
        var fov = TopFov + (TableFov - TopFov) * s.Tilt;
        // At Zoom 1 the distance is half the fit distance and the look point is the focus itself.
        var distance = fitDistance * (1f - 0.5f * s.Zoom);
        var target = (x: s.FocusX, y: s.FocusY + offsetY * (1f - s.Zoom));
        return new CameraPose(pitch, fov, distance, target.x, target.y);
    }

    /// <summary>
    /// Project a board point to the screen. False when it is behind the eye.
    /// </summary>
    public bool Project(CameraPose pose, float x, float y, out float sx, out float sy) =>
        Project(pose, x, y, 0f, out sx, out sy);

    /// <summary>Project a point lifted <paramref name="z"/> above the table.</summary>
    public bool Project(CameraPose pose, float x, float y, float z, out float sx, out float sy)
    {
        var dx = x - pose.X;
        var dy = y - pose.Y;
        var dz = z - pose.Z;
        var depth = dy * pose.FwdY + dz * pose.FwdZ;
        var down = dy * pose.UpY + dz * pose.UpZ;
        sx = sy = 0f;
        // Also keeps the divide below away from zero.
        if (depth <= 1e-4f) return false;

        // One scale on both axes keeps pixels square. Height 1000 and fov 35 give tan 17.5° ≈
        // 0.315, so a point 10 deep gets about 159 pixels per unit.
        var scale = _frame.Height / 2f / pose.TanHalfFov / depth;
        sx = _frame.Width / 2f + dx * scale;
        sy = _frame.Height / 2f + down * scale;
        return true;
    }

    /// <summary>
    /// Where a screen point is on the table.
    /// False when the ray is parallel to the plane or behind the eye.
    /// </summary>
    public bool ScreenToTable(CameraPose pose, float sx, float sy, out float x, out float y) =>
        ScreenToPlane(pose, sx, sy, 0f, out x, out y);

    /// <summary>Where a screen point is on the plane at height <paramref name="z"/>.</summary>
    public bool ScreenToPlane(CameraPose pose, float sx, float sy, float z,
        out float x, out float y)
    {
        var tan = pose.TanHalfFov;
        var ndx = (sx - _frame.Width / 2f) / (_frame.Height / 2f) * tan;
        var ndy = (sy - _frame.Height / 2f) / (_frame.Height / 2f) * tan;

        var dx = ndx;
        var dy = pose.FwdY + ndy * pose.UpY;
        var dz = pose.FwdZ + ndy * pose.UpZ;

        x = y = 0f;
        if (Math.Abs(dz) < 1e-6f) return false; // parallel to the plane
        // The ray direction is not normalised, so t counts steps of that direction rather than
        // distance. t ≤ 0 means the plane lies behind the eye.
        var t = (z - pose.Z) / dz;               // where the ray meets the plane
        if (t <= 0f) return false;
        x = pose.X + dx * t;
        y = pose.Y + dy * t;
        return true;
    }

    /// <summary>Zoom about the table point under the cursor, then clamp to the board.</summary>
    public CameraState ZoomAt(CameraState s, float sx, float sy, int notches)
    {
        CameraState zoomed = s.WithZoomStep(notches);
        // Keeps the table point under the cursor fixed across the zoom. If either pose cannot see
        // it, the focus is left alone and only the clamp applies.
        if (ScreenToTable(PoseFor(s), sx, sy, out var ax, out var ay) &&
            ScreenToTable(PoseFor(zoomed), sx, sy, out var bx, out var by))
        {
            zoomed = zoomed.WithFocus(zoomed.FocusX + ax - bx, zoomed.FocusY + ay - by);
        }
        return zoomed.ClampedTo(_bounds);
    }

    /// <summary>
    /// The smallest distance at which the board fits the safe area, and the look
    /// offset that centres it. Solved by bisection; the answer for the last tilt
    /// asked is kept.
    /// </summary>
    private void Fit(float tilt, out float distance, out float offsetY)
    {
        // The answer depends only on tilt because bounds and frame never change. _fitTilt starts
        // as NaN so the first real tilt always misses the cache.
        if (tilt.Equals(_fitTilt))
        {
            distance = _fitDistance;
            offsetY = _fitOffsetY;
            return;
        }

        var pitch = TopPitch + (TablePitch - TopPitch) * tilt;
        var fov = TopFov + (TableFov - TopFov) * tilt;

        var lo = 0.1f;
        var hi = 1000f;
        var off = 0f;
        // Assumes the board fits at every distance beyond the smallest fitting one. After 50
        // halvings, hi is the smallest fitting distance found.
        for (int i = 0; i < 50; i++)
        {
            var mid = (lo + hi) / 2f;
            if (Fits(pitch, fov, mid, out var o)) { hi = mid; off = o; }
            else lo = mid;
        }
        // Recomputes the offset at the returned distance. This keeps the pair consistent even when
        // no probe fitted and hi stayed at 1000.
        Fits(pitch, fov, hi, out off);

        _fitTilt = tilt;
        _fitDistance = hi;
        _fitOffsetY = off;
        distance = hi;
        offsetY = off;
    }

    /// <summary>Whether the board fits at this distance, and the look offset it fits with.</summary>
    private bool Fits(float pitch, float fov, float distance, out float offsetY)
    {
        var span = _bounds.MaxY - _bounds.MinY + 0.4f;
        // The middle of the safe band, bottom to top.
        var bandY = (_frame.Bottom + _frame.Height - _frame.Top) / 2f;

        // Bisect the look offset until the projected board is centred on the band.
        var lo = -span;
        var hi = span;
        for (int i = 0; i < 40; i++)
        {
            var mid = (lo + hi) / 2f;
            // A board that does not project at all steers the search back.
            if (!Extent(new CameraPose(pitch, fov, distance, _bounds.CenterX,
                    _bounds.CenterY + mid), out _, out _, out var bottom, out var top)) hi = mid;
            else if ((bottom + top) / 2f > bandY) lo = mid;
            else hi = mid;
        }
        offsetY = (lo + hi) / 2f;

        // Test against the offset the caller reads, not the last probe walked to.
        if (!Extent(new CameraPose(pitch, fov, distance, _bounds.CenterX,
                _bounds.CenterY + offsetY), out var minX, out var maxX, out var minY, out var maxY)) return false;
        return minX >= _frame.Left && maxX <= _frame.Width - _frame.Right &&
               minY >= _frame.Bottom && maxY <= _frame.Height - _frame.Top;
    }

    /// <summary>
    /// The screen rectangle the padded board corners project to. False when any
    /// corner is behind the eye.
    /// </summary>
    private bool Extent(CameraPose pose, out float minX, out float maxX, out float minY, out float maxY)
    {
        // Only the four corners are projected. A flat rectangle wholly in front of the eye
        // projects to a convex shape whose extremes are corners.
        minX = minY = float.MaxValue;
        maxX = maxY = float.MinValue;
        var pad = FitPadding;
        var xs = new[] { _bounds.MinX - pad, _bounds.MaxX + pad };
        var ys = new[] { _bounds.MinY - pad, _bounds.MaxY + pad };
        foreach (var x in xs)
        {
            foreach (var y in ys)
            {
                if (!Project(pose, x, y, out var sx, out var sy)) return false;
                minX = Math.Min(minX, sx);
                maxX = Math.Max(maxX, sx);
                minY = Math.Min(minY, sy);
                maxY = Math.Max(maxY, sy);
            }
        }
        return true;
    }
}
