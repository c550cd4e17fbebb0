// Stand-in for the Unity engine: ParticleSystem with its module structs (which read and write the
// system they came from), MinMaxCurve, MinMaxGradient and Gradient. Nothing is simulated.
using System;
using System.Linq;

namespace UnityEngine;

public enum ParticleSystemCurveMode
{
    Constant,
    Curve,
    TwoCurves,
    TwoConstants,
}

public enum ParticleSystemGradientMode
{
    Color,
    Gradient,
    TwoColors,
    TwoGradients,
    RandomColor,
}

public enum GradientMode
{
    Blend,
    Fixed,
}

public sealed class ParticleSystem : Component
{
    private MinMaxGradient startColor = Color.white;
    private int maxParticles = 1000;
    private bool emissionEnabled = true;
    private MinMaxCurve rateOverTime = 10f;
    private bool lifetimeColorEnabled;
    private MinMaxGradient lifetimeColor = Color.white;
    private bool speedColorEnabled;
    private MinMaxGradient speedColor = Color.white;
    private bool trailsEnabled;
    private MinMaxGradient trailLifetimeColor = Color.white;
    private MinMaxGradient trailColor = Color.white;

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
    public TrailModule trails => new TrailModule(this);

    internal override Type Requires => typeof(ParticleSystemRenderer);

    public struct MainModule(ParticleSystem system)
    {
        public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
    }

    public struct EmissionModule(ParticleSystem system)
    {
        public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
    }

    public struct ColorOverLifetimeModule(ParticleSystem system)
    {
        public bool enabled { get => system.lifetimeColorEnabled; set => system.lifetimeColorEnabled = value; }
        public MinMaxGradient color { get => system.lifetimeColor; set => system.lifetimeColor = value; }
    }

    public struct ColorBySpeedModule(ParticleSystem system)
    {
        public bool enabled { get => system.speedColorEnabled; set => system.speedColorEnabled = value; }
        public MinMaxGradient color { get => system.speedColor; set => system.speedColor = value; }
    }

    public struct TrailModule(ParticleSystem system)
    {
        public bool enabled { get => system.trailsEnabled; set => system.trailsEnabled = value; }
        public MinMaxGradient colorOverLifetime { get => system.trailLifetimeColor; set => system.trailLifetimeColor = value; }
        public MinMaxGradient colorOverTrail { get => system.trailColor; set => system.trailColor = value; }
    }

    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant) : this()
        {
            constantMax = constant;
        }

        public MinMaxCurve(float min, float max) : this()
        {
            mode = ParticleSystemCurveMode.TwoConstants;
            constantMin = min;
            constantMax = max;
        }

        public ParticleSystemCurveMode mode { get; set; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }

        public float constant { get => constantMax; set => constantMax = value; }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public MinMaxGradient(Color color) : this()
        {
            colorMax = color;
        }

        public MinMaxGradient(Color min, Color max) : this()
        {
            mode = ParticleSystemGradientMode.TwoColors;
            colorMin = min;
            colorMax = max;
        }

        public MinMaxGradient(Gradient gradient) : this()
        {
            mode = ParticleSystemGradientMode.Gradient;
            gradientMax = gradient;
        }

        public MinMaxGradient(Gradient min, Gradient max) : this()
        {
            mode = ParticleSystemGradientMode.TwoGradients;
            gradientMin = min;
            gradientMax = max;
        }

        public ParticleSystemGradientMode mode { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public Gradient gradientMin { get; set; }
        public Gradient gradientMax { get; set; }

        public Color color { get => colorMax; set => colorMax = value; }
        public Gradient gradient { get => gradientMax; set => gradientMax = value; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
}

public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color color, float time)
    {
        this.color = color;
        this.time = time;
    }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;

    public GradientAlphaKey(float alpha, float time)
    {
        this.alpha = alpha;
        this.time = time;
    }
}

[Serializable]
public class Gradient
{
    private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public GradientMode mode { get; set; }

    /// <summary>
    /// Any number of keys is kept in this stub, whereas Unity allows at most eight colour keys and
    /// eight alpha keys in a gradient.
    /// </summary>
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }
}
