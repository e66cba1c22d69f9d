using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// The Unity adapter around Client/Presentation's CameraRig: owns the
/// current/target CameraState, the smooth exponential ease + the Z
/// toggle's cubic ease, and writes the resulting pose onto the camera
/// each frame. Event-driven (LateUpdate only); no coroutine.
/// </summary>
public sealed class BoardCamera : MonoBehaviour
{
    /// <summary>Z toggle duration (cubic ease).</summary>
    public const float ToggleSeconds = 0.35f;

    /// <summary>Exponential ease time constant (~95% settled in 3x this).</summary>
    public const float EaseSeconds = 0.07f;

    /// <summary>Distance of the fixed hand rig from the camera.</summary>
    public const float HandRigDistance = 2f;

    Camera? _camera;
    BoardPositions? _positions;
    BoardBounds? _bounds;
    CameraRig? _rig;
    Vector2Int _rigScreen;
    CameraState _current, _target, _from;
    float _toggleStart = -1f;
    float _shakeStart = -1f, _shakeSeconds, _shakeAmplitude;

    public Camera? Camera => _camera;

    /// <summary>Parent for the screen-fixed hand/chrome rig.</summary>
    public Transform? Hands { get; private set; }

    public BoardBounds? Bounds => _bounds;
    public CameraState Current => _current;
    public CameraState Target => _target;
    public bool Moving => _toggleStart >= 0f || !_current.Equals(_target);

    /// <summary>Attach the orchestrator to a camera (idempotent) and build
    /// the hand rig once. The hand rig is a fixed-distance child so hand
    /// size and on-screen position stay locked to the viewport.</summary>
    public static BoardCamera Create(Camera camera)
    {
        var board = camera.GetComponent<BoardCamera>();
        if (board == null)
            board = camera.gameObject.AddComponent<BoardCamera>();
        board._camera = camera;
        camera.orthographic = false;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 2000f;
        if (board.Hands == null)
        {
            board.Hands = new GameObject("Hands").transform;
            board.Hands.SetParent(camera.transform, false);
        }
        return board;
    }

    public void Configure(BoardPositions positions, CameraView view)
    {
        _positions = positions;
        _bounds = BoardBounds.From(positions);
        // Clearing the rig makes Rig() rebuild it against the new positions and bounds.
        _rig = null; // recompute for the new viewport
        SetState(CameraState.For(view, _bounds));
    }

    public void SetState(CameraState state)
    {
        _toggleStart = -1f;
        // Setting both values means no easing happens, and the camera jumps on Apply.
        _current = _target = state.ClampedTo(_bounds);
        Apply();
    }

    public void ZoomAt(Vector2 screen, int notches)
    {
        // Cancelling the toggle hands control to the exponential ease from wherever the pose
        // currently is.
        _toggleStart = -1f;
        _target = Rig().ZoomAt(_target, screen.x, screen.y, notches);
    }

    public void TiltBy(int notches)
    {
        _toggleStart = -1f;
        _target = _target.WithTiltStep(notches).ClampedTo(_bounds);
    }

    public void Toggle()
    {
        // Blending from the live pose lets a second toggle mid-flight reverse smoothly instead of
        // jumping.
        _from = _current; // start exactly where we are (reversible mid-flight)
        _target = _target.ToggleTarget(_bounds);
        // Unscaled time keeps the toggle running when the time scale is zero or changed.
        _toggleStart = Time.unscaledTime;
    }

    /// <summary>Hard snap to the target.</summary>
    public void Settle() => SetState(_target);

    /// <summary>Screen point to world point on the table plane (z=0),
    /// against the current pose.</summary>
    public bool ScreenToTable(Vector2 screen, out Vector3 point) => ScreenToPlane(screen, 0f, out point);

    /// <summary>Screen point to world point on the plane z=const under the
    /// current pose.</summary>
    public bool ScreenToPlane(Vector2 screen, float z, out Vector3 point)
    {
        var rig = Rig();
        var ok = rig.ScreenToPlane(rig.PoseFor(_current), screen.x, screen.y, z, out var px, out var py);
        point = new Vector3(px, py, z);
        return ok;
    }

    /// <summary>Hand/chrome plane half height at the current viewport.</summary>
    public static float HandHalfHeight => CameraFit.SizeFor(Screen.width, Screen.height);

    /// <summary>Convert a screen pixel into the hand rig's local units.</summary>
    public static Vector2 ScreenToHands(Vector2 screen)
    {
        // The screen height spans 2 × HandHalfHeight units. For example, 1080 px over a half
        // height of 5 is 108 px per unit.
        var pixelsPerUnit = Screen.height / (2f * HandHalfHeight);
        return new Vector2(
            (screen.x - Screen.width / 2f) / pixelsPerUnit,
            (screen.y - Screen.height / 2f) / pixelsPerUnit);
    }

    /// <summary>Camera-independent screen geometry:
    /// panel reserves + visible hand strips at the given viewport.</summary>
    public static ScreenFrame FrameFor(int width, int height, BoardPositions positions)
    {
        var size = CameraFit.SizeFor(width, height);
        var unitsPerPixel = height / (2f * size);
        var reserve = CameraFit.SideReservePixels * CameraFit.PanelScale(width, height);
        var ownHand = CameraFit.OwnHandVisible * positions.CardSize.Y * Board.BoardView.HandScale * unitsPerPixel;
        var opponentHand = CameraFit.OpponentHandVisible * positions.CardSize.Y * Board.BoardView.OpponentHandScale * unitsPerPixel;
        return new ScreenFrame(width, height, reserve, reserve,
            Mathf.Max(0f, ownHand), Mathf.Max(0f, opponentHand));
    }

    CameraRig Rig()
    {
        // Screen changes (resize/resolution) invalidate the fitted view.
        var screen = new Vector2Int(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height));
        // The Max(1) guard keeps a zero-size screen out of the fitted frame.
        if (_rig == null || screen != _rigScreen)
        {
            _rigScreen = screen;
            // This requires Configure to have run first, because bounds and positions must be set.
            _rig = new CameraRig(_bounds!, FrameFor(screen.x, screen.y, _positions!));
        }
        return _rig;
    }

    /// <summary>Damage shake on top of the current camera; this just
    /// layers the offset.</summary>
    public void Shake(float amplitude, float seconds)
    {
        if (amplitude <= 0f || seconds <= 0f) return;
        _shakeStart = Time.unscaledTime;
        _shakeSeconds = seconds;
        _shakeAmplitude = amplitude;
    }

    /// <summary>Snap any running shake back to zero offset.</summary>
    public void StopShake() => _shakeStart = -1f;

    internal bool Shaking => _shakeStart >= 0f;

    void LateUpdate()
    {
        if (_positions == null) return;

        if (_toggleStart >= 0f) // Z toggle: eased blend over ToggleSeconds
        {
            var u = Mathf.Clamp01((Time.unscaledTime - _toggleStart) / ToggleSeconds);
            // Cubic ease u²(3−2u) starts and ends with zero slope. For example, u = 0.25 gives
            // 0.156 and u = 0.5 gives 0.5.
            var ease = u * u * (3f - 2f * u);
            _current = CameraState.Lerp(_from, _target, ease);
            // Once finished, the next frame takes the exponential branch, which is idle because
            // current equals target.
            if (u >= 1f) _toggleStart = -1f;
        }
        else if (!_current.Equals(_target))
        {
            // Exponential ease; hard-finish when close so the hand rig
            // and every static projection agree exactly.
            var k = 1f - Mathf.Exp(-Time.unscaledDeltaTime / EaseSeconds);
            // k = 1 − e^(−dt/EaseSeconds) keeps the ease independent of frame rate. At 60 fps,
            // dt/0.07 ≈ 0.238, so k ≈ 0.21 of the remaining gap each frame.
            var next = CameraState.Lerp(_current, _target, k);
            // The exponential blend never reaches the target exactly, so without this snap Moving
            // would never turn false.
            var close = Mathf.Abs(next.Tilt - _target.Tilt) < 0.001f
                        && Mathf.Abs(next.Zoom - _target.Zoom) < 0.001f
                        && Mathf.Abs(next.FocusX - _target.FocusX) < 0.001f
                        && Mathf.Abs(next.FocusY - _target.FocusY) < 0.001f;
            _current = close ? _target : next;
        }

        Apply();
    }

    void Apply()
    {
        // Nothing is applied until Create and Configure have both run.
        if (_camera == null || _positions == null) return;
        var pose = Rig().PoseFor(_current);
        var rotation = Quaternion.Euler(-pose.Pitch, 0f, 0f); // pitch down = look -y
        var position = new Vector3(pose.X, pose.Y, pose.Z);

        // Decaying oscillation around the rest position.
        if (_shakeStart >= 0f)
        {
            // Shake never stores non-positive seconds, so this division always has a positive
            // divisor.
            var t = (Time.unscaledTime - _shakeStart) / _shakeSeconds;
            if (t >= 1f) _shakeStart = -1f;
            else
            {
                var (sx, sy) = EltaTia.Client.Presentation.LandingImpact.Shake(t);
                // The offset is rotated into the camera's own plane, so the shake stays on screen
                // axes at any pitch.
                position += rotation * new Vector3(sx, sy, 0f) * _shakeAmplitude;
            }
        }

        _camera.transform.SetPositionAndRotation(position, rotation);
        _camera.fieldOfView = pose.Fov;

        // Fixed-distance hand rig, scaled with the field of view.
        var size = 2f * Mathf.Tan(pose.Fov * Mathf.Deg2Rad / 2f) / HandHalfHeight;
        Hands!.localPosition = new Vector3(0f, 0f, HandRigDistance);
        Hands.localRotation = Quaternion.identity;
        // The numerator is the half view height at distance 2, so it matches only while
        // HandRigDistance stays 2.
        Hands.localScale = Vector3.one * size;
    }
}
