/*
 * Switches the rendering tier in one place. Install stores the camera and builds one global
 * post-processing volume, then Apply pushes the tier to the camera's URP data, the volume, texture
 * filtering and the board's glow and effects flags. Apply may run before Install: the camera and
 * volume steps are skipped while their fields are null, but Quality is still stored, so Install
 * later reapplies it.
 */
using EltaTia.Client.Unity.Board;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// The graphics tier: a global post-processing volume (bloom, vignette,
/// color adjustments), the camera's anti-aliasing, texture filtering and
/// the board's HDR/effects switches.
/// </summary>
public static class GraphicsSetup
{
    public const float BloomThreshold = 1f;
    public const float BloomIntensity = 0.6f;
    public const float BloomScatter = 0.62f;
    public const float VignetteIntensity = 0.2f;
    public const float VignetteSmoothness = 0.45f;
    public const float Contrast = 6f;
    public const float Saturation = 6f;

    static Volume? _volume;
    static Camera? _camera;

    public static Volume? Volume => _volume;

    public static GraphicsQuality Quality { get; private set; } = GraphicsQuality.High;

    /// <summary>Remember the camera, create the post-effects volume once,
    /// and apply the current tier.</summary>
    public static void Install(Camera camera, Transform parent)
    {
        _camera = camera;
        // The volume is built only once; a later Install call only swaps the camera and reapplies
        // the tier.
        if (_volume == null)
        {
            var host = new GameObject("Post Effects");
            host.transform.SetParent(parent, false);
            _volume = host.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = 10f;
            _volume.sharedProfile = BuildProfile();
        }
        // Reapplying the stored Quality lets a tier set before Install take effect on this camera.
        Apply(Quality);
    }

    static VolumeProfile BuildProfile()
    {
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "EltaTia Post Effects";

        var bloom = profile.Add<Bloom>(true);
        bloom.threshold.value = BloomThreshold;
        bloom.intensity.value = BloomIntensity;
        bloom.scatter.value = BloomScatter;
        bloom.tint.value = Color.white;

        var vignette = profile.Add<Vignette>(true);
        vignette.intensity.value = VignetteIntensity;
        vignette.smoothness.value = VignetteSmoothness;
        vignette.color.value = Color.black;

        var color = profile.Add<ColorAdjustments>(true);
        color.contrast.value = Contrast;
        color.saturation.value = Saturation;
        return profile;
    }

    public static void Apply(GraphicsQuality quality)
    {
        Quality = quality;
        // Medium and High both render post effects. Low turns the camera's post-processing off,
        // disables the volume and sets GlowMaterials.Hdr to false.
        var post = quality != GraphicsQuality.Low;

        if (_camera != null)
        {
            var data = _camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = post;
            // High picks SMAA, Medium picks FXAA, and Low gets no anti-aliasing.
            data.antialiasing = quality == GraphicsQuality.High ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                : quality == GraphicsQuality.Medium ? AntialiasingMode.FastApproximateAntialiasing
                : AntialiasingMode.None;
            data.antialiasingQuality = AntialiasingQuality.High;
            // HDR stays allowed on the camera in every tier; only the glow materials' HDR follows
            // the tier.
            _camera.allowHDR = true;
        }

        if (_volume != null)
        {
            _volume.enabled = post;
            // Only High gets bloom's high-quality filtering.
            if (_volume.sharedProfile.TryGet<Bloom>(out var bloom))
                bloom.highQualityFiltering.value = quality == GraphicsQuality.High;
        }

        if (quality == GraphicsQuality.High)
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            // High forces anisotropic filtering on every texture at a level of at least 8. The
            // other tiers keep each texture's own setting, capped at 16.
            Texture.SetGlobalAnisotropicFilteringLimits(8, 16);
        }
        else
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
            Texture.SetGlobalAnisotropicFilteringLimits(1, 16);
        }

        GlowMaterials.Hdr = post;
        // Rich effects run on Medium and High, and distortion only on High.
        FxAssets.Rich = quality != GraphicsQuality.Low;
        FxAssets.Distortion = quality == GraphicsQuality.High;
    }
}
