/*
 * Draws a guiding particle trail on the ground from the player toward a target position, with two
 * point lights along it. Each call to Update lazily builds the scene objects and resamples ground
 * heights along the player-to-target line every 0.2 s. It sweeps the emitter along that line,
 * feeds the player's smoothed velocity to the particles, and fades emission and lights on arrival.
 * The material and texture are cached statically and outlive the scene objects. Destroy releases
 * only the objects so they can be rebuilt, and Dispose also frees the material and texture.
 */
using UnityEngine;

namespace Automatics.AutomaticMapping;

// A particle swarm that sweeps along the ground between the player and the target and is carried along by the
// player's velocity. The particles use a procedurally configured additive material, or a copy of a vanilla fire
// effect material (fire_pit, hearth, piece_groundtorch_wood) when no particle shader is available.
internal static class NavigationGuide
{
    /// <summary>
    /// Used as the name of the root GameObject, the created material and the generated texture.
    /// </summary>
    internal const string ObjectName = "AutomaticsNavigationGuide";

    // Horizontal distance to the target within which the particles stop emitting.
    internal const float ArrivalDistance = 5.0f;

    // Particle height above the ground surface.
    internal const float HoverHeight = 1.5f;

    // The emitter sweeps back and forth along the trail, which reaches from TrailStart to at most TrailLength in
    // front of the player.
    private const float TrailLength = 18.0f;
    /// <summary>
    /// Also the shortest trail: Update clamps the trail length to the range
    /// TrailStart..TrailLength.
    /// </summary>
    private const float TrailStart = 0.8f;
    /// <summary>
    /// Seconds for one full out-and-back cycle of the sweep phase.
    /// </summary>
    private const float SweepPeriod = 2.6f;
    /// <summary>
    /// GroundHeights holds GroundSegments + 1 heights, the endpoints of 9 equal segments.
    /// </summary>
    private const int GroundSegments = 9;
    /// <summary>
    /// Between resamples, HeightOnTrail keeps reading the last sampled line even if the player has
    /// moved.
    /// </summary>
    private const float GroundSampleInterval = 0.2f;

    // Point lights placed along the trail also shine on the surrounding ground.
    private const float CoreLightDistance = 2.5f;
    private const float CoreLightIntensity = 0.8f;
    private const float CoreLightRange = 4.5f;
    /// <summary>
    /// Also reused as the final value of the size-over-lifetime curve.
    /// </summary>
    private const float TrailLightShare = 0.4f;
    private const float TrailLightIntensity = 0.5f;
    private const float TrailLightRange = 3.5f;
    /// <summary>
    /// Light level units per second, so a full fade between 0 and 1 takes about 0.67 s.
    /// </summary>
    private const float LightFadeSpeed = 1.5f;

    /// <summary>
    /// Unscaled seconds that ResolveMaterial waits after a failed lookup before it searches again.
    /// </summary>
    private const float MaterialRetryInterval = 10.0f;

    /// <summary>
    /// Tried in this order; the first shader that is found and supported wins.
    /// </summary>
    private static readonly string[] ShaderNames = { "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Standard Unlit" };
    /// <summary>
    /// Looked up through ZNetScene in this order when no shader from ShaderNames works.
    /// </summary>
    private static readonly string[] FallbackEffectPrefabs = { "fire_pit", "hearth", "piece_groundtorch_wood" };

    /// <summary>
    /// At 100 particles per second and at most 2.4 s of life, about 240 are alive at once, below
    /// this cap.
    /// </summary>
    private const int MaxParticles = 320;
    private const float EmissionRate = 100.0f;
    private const float MinLifetime = 1.2f;
    private const float MaxLifetime = 2.4f;
    private const float MinSize = 0.05f;
    private const float MaxSize = 0.12f;
    private const float DriftSpeed = 1.2f;
    private const float EmitRadius = 0.35f;

    // Rate at which the emitter velocity follows the player's velocity.
    private const float CarryResponse = 8.0f;

    // When the emitter jumps farther than this (e.g. a move to a newly known target), emission pauses for that
    // frame instead of leaving a streak of particles.
    private const float EmitterJumpDistance = 5.0f;

    /// <summary>
    /// Parent of the swarm and both lights, so destroying it removes all three.
    /// </summary>
    private static GameObject _root;
    private static ParticleSystem _particles;
    private static Light _coreLight;
    private static Light _trailLight;
    /// <summary>
    /// Last color pushed into particles and lights, so ApplyColor skips frames where the configured
    /// color is unchanged.
    /// </summary>
    private static Color _appliedColor;
    /// <summary>
    /// Describes where the current material came from; compared in Resolved so the same source is
    /// logged once, and null after a failed lookup.
    /// </summary>
    internal static string MaterialSource { get; private set; }
    private static bool _emitting;
    /// <summary>
    /// False after creation and after Hide, which makes the next Update count its placement as a
    /// jump and emit nothing that frame.
    /// </summary>
    private static bool _placed;
    /// <summary>
    /// Sweep phase, kept in [0, 1).
    /// </summary>
    private static float _sweep;
    private static float _lightLevel;
    private static Vector3 _carryVelocity;

    /// <summary>
    /// The line along which GroundHeights were last sampled; HeightOnTrail projects query points
    /// onto it.
    /// </summary>
    private static Vector3 _groundOrigin;
    private static Vector3 _groundDirection;
    private static float _groundLength;
    private static float _nextGroundSampleTime;
    private static readonly float[] GroundHeights = new float[GroundSegments + 1];

    /// <summary>
    /// The material and texture survive Destroy and are released only by Dispose, so a rebuilt
    /// swarm reuses them.
    /// </summary>
    private static Material _material;
    private static Texture2D _texture;
    private static float _nextMaterialAttemptTime;
    /// <summary>
    /// Keeps the missing-material warning to a single log until Dispose resets it.
    /// </summary>
    private static bool _materialWarned;

    internal static GameObject Root => _root;
    internal static ParticleSystem Particles => _particles;
    /// <summary>
    /// Reports false once the root is gone, even if the flag was left set.
    /// </summary>
    internal static bool Emitting => _root && _emitting;

    /// <summary>
    /// Per-frame entry point. The order matters: ground sampling comes first because emitter
    /// placement, slope and lights all read the sampled heights.
    /// </summary>
    public static void Update(Player player, Vector3 targetPos)
    {
        if (!player)
        {
            return;
        }

        if (!EnsureCreated())
        {
            return;
        }

        if (!_root.activeSelf)
        {
            _root.SetActive(true);
            // Old samples describe the line from before Hide, so a reactivated swarm resamples at
            // once.
            _nextGroundSampleTime = 0;
        }

        Vector3 playerPos = player.transform.position;
        Vector3 flat = targetPos - playerPos;
        // Only the horizontal offset counts, so a target high above or below the player does not
        // lengthen the trail.
        flat.y = 0;

        float remaining = flat.magnitude;
        // If the target is within 1 mm horizontally, the player's facing is used instead.
        Vector3 direction = remaining > 0.001f ? flat / remaining : player.transform.forward;
        direction.y = 0;
        direction.Normalize();

        // The trail ends 1 m short of the target. A remaining distance of 10 gives 9, 30 gives 18,
        // and 1.5 gives 0.5, which is raised to 0.8.
        float length = Mathf.Clamp(remaining - 1.0f, TrailStart, TrailLength);
        if (Time.time >= _nextGroundSampleTime)
        {
            SampleGround(player, playerPos, direction, length);
        }

        float dt = Time.deltaTime;
        // Advances by dt/2.6 and wraps at 1, so the phase repeats every 2.6 s.
        _sweep = Mathf.Repeat(_sweep + dt / SweepPeriod, 1.0f);
        // A triangle wave rising from 0 to 1 and back to 0. Squaring it in the next line keeps the
        // emitter nearer the player. For example, phase 0.25 gives 0.5, squared 0.25, and on an 18
        // m trail a distance of 0.8 + 17.2 × 0.25 = 5.1.
        float oscillation = 1.0f - Mathf.Abs((2.0f * _sweep) - 1.0f);
        float distance = TrailStart + (length - TrailStart) * oscillation * oscillation;
        Vector3 position = PointOnTrail(playerPos, direction, distance);

        // Must read the old emitter position before it is overwritten on the next line.
        bool jumped = !_placed || (position - _particles.transform.position).sqrMagnitude > EmitterJumpDistance * EmitterJumpDistance;
        _particles.transform.position = position;
        _placed = true;

        // Exponential smoothing that does not depend on frame rate. At 60 fps the blend factor is
        // 1 − e^(−8/60) ≈ 0.125 per frame.
        _carryVelocity = Vector3.Lerp(_carryVelocity, player.GetVelocity(), 1.0f - Mathf.Exp(-CarryResponse * dt));
        ParticleSystem.MainModule main = _particles.main;
        // ConfigureParticles sets the Custom emitter-velocity mode and the Current inherit mode,
        // so this value is what particles inherit, not the emitter's sweeping motion.
        main.emitterVelocity = _carryVelocity;

        // Rise over run between the trail's start and end. A 3 m rise over 9 m gives 0.33, and the
        // clamp below limits vertical drift to ±DriftSpeed.
        float slope = length > 0.001f ? (HeightOnTrail(playerPos, direction, length) - HeightOnTrail(playerPos, direction, 0.0f)) / length : 0;
        ParticleSystem.VelocityOverLifetimeModule velocity = _particles.velocityOverLifetime;
        velocity.x = new ParticleSystem.MinMaxCurve(direction.x * DriftSpeed);
        velocity.y = new ParticleSystem.MinMaxCurve(Mathf.Clamp(slope, -1.0f, 1.0f) * DriftSpeed);
        velocity.z = new ParticleSystem.MinMaxCurve(direction.z * DriftSpeed);

        // Inside ArrivalDistance emission stops, and particles already alive finish their
        // lifetimes.
        _emitting = remaining > ArrivalDistance;
        ParticleSystem.EmissionModule emission = _particles.emission;
        // A jump mutes only the frame of the jump. The next frame's step is short again, so
        // emission resumes.
        emission.rateOverTime = _emitting && !jumped ? EmissionRate : 0.0f;

        ApplyColor(Config.NavigationGuideColor);
        // UpdateLights reads _emitting, so it must run after the flag is set above.
        UpdateLights(playerPos, direction, length, dt);
    }

    public static void Hide()
    {
        // Hiding keeps the objects and material for reuse.
        if (_root && _root.activeSelf)
        {
            _root.SetActive(false);
        }
        _placed = false;
    }

    /// <summary>
    /// Removes the scene objects and resets the per-swarm state but keeps the cached material and
    /// texture. EnsureCreated also calls it before rebuilding.
    /// </summary>
    public static void Destroy()
    {
        if (_root)
        {
            Object.Destroy(_root);
        }
        _root = null;
        _particles = null;
        _coreLight = null;
        _trailLight = null;
        _emitting = false;
        _placed = false;
        _sweep = 0;
        _lightLevel = 0;
        _carryVelocity = Vector3.zero;
        _groundLength = 0;
        _nextGroundSampleTime = 0;
    }

    public static void Dispose()
    {
        // Full teardown: the scene objects first, then the shared material and texture, with the
        // retry timer and warning flag reset.
        Destroy();

        if (_material)
        {
            Object.Destroy(_material);
        }
        if (_texture)
        {
            Object.Destroy(_texture);
        }
        _material = null;
        _texture = null;
        MaterialSource = null;
        _nextMaterialAttemptTime = 0;
        _materialWarned = false;
    }

    // Terrain height, but not below the sea surface.
    internal static float SurfaceHeight(Vector3 point, float fallback)
    {
        ZoneSystem zones = ZoneSystem.instance;
        // Returns the caller's fallback when there is no ZoneSystem or no ground height at the
        // point. SampleGround passes the player's height.
        if (!zones || !zones.GetGroundHeight(point, out float height))
        {
            return fallback;
        }
        return Mathf.Max(height, zones.m_waterLevel);
    }

    /// <summary>
    /// Returns false while no material can be resolved, so Update skips the frame. Repeat attempts
    /// are throttled inside ResolveMaterial.
    /// </summary>
    private static bool EnsureCreated()
    {
        if (_root && _particles)
        {
            return true;
        }
        // Clears leftovers, such as a root whose particle child was destroyed, before rebuilding
        // from scratch.
        Destroy();

        Material material = ResolveMaterial();
        if (!material)
        {
            return false;
        }

        _root = new GameObject(ObjectName);

        GameObject swarm = new("Swarm", typeof(ParticleSystem));
        swarm.transform.SetParent(_root.transform, false);
        // Unity attaches a ParticleSystemRenderer along with the ParticleSystem, and
        // ConfigureParticles fetches it.
        _particles = swarm.GetComponent<ParticleSystem>();
        ConfigureParticles(_particles, material);

        _coreLight = CreateLight("CoreLight", CoreLightRange);
        _trailLight = CreateLight("TrailLight", TrailLightRange);

        // Forces the first ApplyColor to push the color, unless the configured color equals
        // default(Color).
        _appliedColor = default;
        return true;
    }

    private static void ConfigureParticles(ParticleSystem particles, Material material)
    {
        // Unity only allows main.duration to be changed while the system is stopped.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particles.main;
        main.loop = true;
        main.playOnAwake = true;
        main.duration = 5.0f;
        // In world space, emitted particles stay behind as the emitter sweeps, which forms the
        // trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = MaxParticles;
        main.startLifetime = new ParticleSystem.MinMaxCurve(MinLifetime, MaxLifetime);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(MinSize, MaxSize);
        main.gravityModifier = 0.0f;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Custom;
        main.emitterVelocity = Vector3.zero;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.enabled = true;
        emission.rateOverTime = EmissionRate;

        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = EmitRadius;
        // Emission directions are fully randomized, so the start speed scatters particles in all
        // directions.
        shape.randomDirectionAmount = 1.0f;

        ParticleSystem.InheritVelocityModule inheritVelocity = particles.inheritVelocity;
        inheritVelocity.enabled = true;
        inheritVelocity.mode = ParticleSystemInheritVelocityMode.Current;
        inheritVelocity.curveMultiplier = 1.0f;

        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0.0f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.0f);
        velocity.z = new ParticleSystem.MinMaxCurve(0.0f);

        // Separate per-axis noise with a weaker vertical strength makes particles wander more
        // sideways than up and down.
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = true;
        noise.separateAxes = true;
        noise.strengthX = new ParticleSystem.MinMaxCurve(0.6f);
        noise.strengthY = new ParticleSystem.MinMaxCurve(0.25f);
        noise.strengthZ = new ParticleSystem.MinMaxCurve(0.6f);
        noise.frequency = 0.9f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.7f);
        noise.octaveCount = 2;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.sizeAmount = new ParticleSystem.MinMaxCurve(0.8f);

        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0.0f), new GradientColorKey(Color.white, 1.0f) },
            // Flickering fade in and out.
            new[]
            {
                new GradientAlphaKey(0.0f, 0.0f),
                new GradientAlphaKey(1.0f, 0.08f),
                new GradientAlphaKey(0.45f, 0.22f),
                new GradientAlphaKey(1.0f, 0.36f),
                new GradientAlphaKey(0.55f, 0.50f),
                new GradientAlphaKey(0.95f, 0.66f),
                new GradientAlphaKey(0.5f, 0.82f),
                new GradientAlphaKey(0.0f, 1.0f),
            });
        color.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        // Particles start at 60% of start size, reach full size at 30% of their life, and shrink
        // to 40% by the end.
        size.size = new ParticleSystem.MinMaxCurve(1.0f, new AnimationCurve(
            new Keyframe(0.0f, 0.6f), new Keyframe(0.3f, 1.0f), new Keyframe(1.0f, TrailLightShare)));

        // Shadows and probes are turned off for the billboards.
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        particles.Play(true);
    }

    /// <summary>
    /// Must be called after _root exists. Lights start at zero intensity until UpdateLights fades
    /// them in.
    /// </summary>
    private static Light CreateLight(string name, float range)
    {
        GameObject holder = new(name, typeof(Light));
        holder.transform.SetParent(_root.transform, false);
        Light light = holder.GetComponent<Light>();
        light.type = LightType.Point;
        light.range = range;
        light.intensity = 0.0f;
        light.shadows = LightShadows.None;
        return light;
    }

    private static void ApplyColor(Color color)
    {
        if (color == _appliedColor)
        {
            return;
        }
        _appliedColor = color;

        ParticleSystem.MainModule main = _particles.main;
        // Each particle gets a random start color between the configured color and 35% of the way
        // to white.
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.35f));

        if (_coreLight)
        {
            _coreLight.color = color;
        }
        if (_trailLight)
        {
            _trailLight.color = color;
        }
    }

    // A core light near the player and a trail light farther along the trail; both flicker and fade in and out
    // with emission.
    private static void UpdateLights(Vector3 playerPos, Vector3 direction, float length, float deltaTime)
    {
        float target = _emitting ? 1.0f : 0.0f;
        // Linear fade toward 1 while emitting and toward 0 otherwise.
        _lightLevel = Mathf.MoveTowards(_lightLevel, target, LightFadeSpeed * deltaTime);
        float time = Time.time;

        if (_coreLight)
        {
            // Placed 2.5 m ahead, or at the trail's end if the trail is shorter.
            _coreLight.transform.position = PointOnTrail(playerPos, direction, Mathf.Min(CoreLightDistance, length));
            // Perlin noise makes the intensity flicker between about 80% and 100% of its faded
            // peak.
            _coreLight.intensity = CoreLightIntensity * _lightLevel * (0.8f + (0.2f * Mathf.PerlinNoise(time * 1.7f, 0.3f)));
        }
        if (_trailLight)
        {
            // Sits at 40% of the trail, for example 7.2 m along an 18 m trail.
            _trailLight.transform.position = PointOnTrail(playerPos, direction, length * TrailLightShare);
            _trailLight.intensity = TrailLightIntensity * _lightLevel * (0.7f + (0.3f * Mathf.PerlinNoise(time * 2.3f, 0.7f)));
        }
    }

    private static Vector3 PointOnTrail(Vector3 playerPos, Vector3 direction, float distance)
    {
        Vector3 point = playerPos + direction * distance;
        // The horizontal point on the line, lifted HoverHeight above the interpolated ground.
        point.y = HeightOnTrail(playerPos, direction, distance) + HoverHeight;
        return point;
    }

    private static float HeightOnTrail(Vector3 playerPos, Vector3 direction, float distance)
    {
        // With no usable sampled length, the first sample serves as a flat height.
        if (_groundLength <= 0.001f)
        {
            return GroundHeights[0];
        }
        float point = Vector3.Dot(playerPos + direction * distance - _groundOrigin, _groundDirection);
        // Example: a 9 m sampled line and a point at 4.5 m give segment 4.5, so the height is
        // halfway between samples 4 and 5. Capping index at 8 keeps index + 1 inside the 10
        // entries.
        float segment = Mathf.Clamp(point / _groundLength * GroundSegments, 0.0f, GroundSegments);
        int index = Mathf.Min((int)segment, GroundSegments - 1);
        return Mathf.Lerp(GroundHeights[index], GroundHeights[index + 1], segment - index);
    }

    private static void SampleGround(Player player, Vector3 playerPos, Vector3 direction, float length)
    {
        // Scheduling the next sample here is what throttles calls from Update to every 0.2 s.
        _nextGroundSampleTime = Time.time + GroundSampleInterval;
        _groundOrigin = playerPos;
        _groundDirection = direction;
        _groundLength = length;

        float playerHeight = playerPos.y;
        bool indoors = player.InInterior();
        for (int i = 0; i <= GroundSegments; i++)
        {
            Vector3 point = playerPos + direction * (length * i / GroundSegments);
            // Indoors, terrain is ignored and every sample is the player's height. Outdoors, the
            // player's height is the fallback when no ground height is found.
            GroundHeights[i] = indoors ? playerHeight : SurfaceHeight(point, playerHeight);
        }
    }

    /// <summary>
    /// Tries, in order: the cached material, a throttled retry, the shaders from ShaderNames, a
    /// copy of a vanilla effect material, and finally failure with a 10 s wait.
    /// </summary>
    private static Material ResolveMaterial()
    {
        if (_material)
        {
            return _material;
        }
        // Unscaled time keeps the throttle running even while game time is paused or scaled.
        if (Time.unscaledTime < _nextMaterialAttemptTime)
        {
            return null;
        }

        // The texture is built before choosing a path because both the shader path and the
        // fallback copy use it.
        Texture2D texture = GetTexture();
        foreach (string name in ShaderNames)
        {
            Shader shader = Shader.Find(name);
            if (shader && shader.isSupported)
            {
                _material = new Material(shader);
                _material.name = ObjectName;
                _material.mainTexture = texture;
                ConfigureAdditive(_material);
                return Resolved($"shader '{name}'");
            }
        }

        Material fallback = FindVanillaEffectMaterial(out string prefabName, out bool additive);
        if (fallback)
        {
            // The vanilla material is copied so that the changes below do not alter the prefab's
            // shared material.
            _material = new Material(fallback);
            _material.name = ObjectName;
            if (_material.HasProperty("_MainTex"))
            {
                _material.mainTexture = texture;
            }
            // Reset the tint so the configured color reads as intended.
            if (_material.HasProperty("_Color"))
            {
                _material.SetColor("_Color", Color.white);
            }
            if (_material.HasProperty("_TintColor"))
            {
                // Mid grey is the neutral tint for legacy particle shaders, which double the tint
                // color.
                _material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            if (!additive)
            {
                SetAdditiveBlend(_material);
            }
            string note = additive ? "" : ", its blend set to additive";
            return Resolved($"a copy of material '{fallback.name}' (shader '{fallback.shader.name}') from {prefabName}{note}");
        }

        MaterialSource = null;
        // A failed lookup records no source and postpones the next attempt.
        _nextMaterialAttemptTime = Time.unscaledTime + MaterialRetryInterval;
        if (!_materialWarned)
        {
            Automatics.Logger.Warning("Navigation guide: no particle shader or vanilla effect material was found; the swarm is not shown");
        }
        _materialWarned = true;
        return null;
    }

    private static Material Resolved(string source)
    {
        // Logs only when the source differs from the last one recorded.
        if (MaterialSource != source)
        {
            Automatics.Logger.Info($"Navigation guide particles use {source}");
        }
        MaterialSource = source;
        return _material;
    }

    // Additive blending (SrcAlpha, One) brightens where particles overlap.
    private static void ConfigureAdditive(Material material)
    {
        if (material.HasProperty("_TintColor"))
        {
            material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }

        if (material.HasProperty("_Mode"))
        {
            material.SetFloat("_Mode", 4.0f);
        }
        if (material.HasProperty("_BlendOp"))
        {
            material.SetInt("_BlendOp", (int)UnityEngine.Rendering.BlendOp.Add);
        }

        // Blend factors are written only when the shader exposes both properties.
        if (CanSetBlend(material))
        {
            SetAdditiveBlend(material);
        }
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");

        material.SetOverrideTag("RenderType", "Transparent");
        // 3000 is Unity's Transparent render queue.
        material.renderQueue = 3000;
    }

    internal static bool IsAdditive(Material material)
    {
        if (!material || !material.shader)
        {
            return false;
        }
        // Detects additive shaders first by name, then by a destination blend factor of One.
        if (material.shader.name.IndexOf("Additive", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        return material.HasProperty("_DstBlend") && material.GetInt("_DstBlend") == (int)UnityEngine.Rendering.BlendMode.One;
    }

    private static bool CanSetBlend(Material material)
    {
        return material.HasProperty("_SrcBlend") && material.HasProperty("_DstBlend");
    }

    private static void SetAdditiveBlend(Material material)
    {
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (material.HasProperty("_ZWrite"))
        {
            // Turning off depth writes stops overlapping particles from hiding each other.
            material.SetInt("_ZWrite", 0);
        }
    }

    // Named vanilla fire/torch particle materials, in preference order. Additive ones need no further setup; the
    // first non-additive, blend-settable candidate is kept as a fallback.
    private static Material FindVanillaEffectMaterial(out string prefabName, out bool additive)
    {
        prefabName = null;
        additive = false;

        ZNetScene scene = ZNetScene.instance;
        if (!scene)
        {
            return null;
        }

        Material fallback = null;
        string fallbackPrefab = null;
        foreach (string name in FallbackEffectPrefabs)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (!prefab)
            {
                continue;
            }
            // The search includes inactive child renderers.
            foreach (ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (!material || !material.shader || !material.shader.isSupported)
                {
                    continue;
                }
                if (IsAdditive(material))
                {
                    prefabName = name;
                    additive = true;
                    return material;
                }
                // Only the first suitable non-additive material is kept; a later additive one
                // still takes precedence.
                if (!fallback && CanSetBlend(material))
                {
                    fallback = material;
                    fallbackPrefab = name;
                }
            }
        }

        prefabName = fallbackPrefab;
        return fallback;
    }

    private static Texture2D GetTexture()
    {
        if (_texture)
        {
            return _texture;
        }

        // A 32×32 white texture whose alpha falls off radially, giving soft round particles.
        Texture2D texture = new(32, 32, TextureFormat.RGBA32, false);
        texture.name = ObjectName;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        _texture = texture;

        Color32[] pixels = new Color32[32 * 32];
        // The centre is 15.5, so dx and dy run from −1 to 1 across the texture. Pixel (15, 15) is
        // 0.046 from the centre and gets alpha 232, while the corners fall outside radius 1 and
        // get alpha 0.
        float center = 31.0f / 2.0f;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float radial = Mathf.Clamp01(1.0f - Mathf.Sqrt((dx * dx) + (dy * dy)));
                byte alpha = (byte)Mathf.RoundToInt(255.0f * radial * radial);
                pixels[(y * 32) + x] = new Color32(255, 255, 255, alpha);
            }
        }
        _texture.SetPixels32(pixels);
        // With makeNoLongerReadable set, the CPU copy is released, so these pixels cannot be read
        // or rewritten afterwards.
        _texture.Apply(false, true);
        return _texture;
    }
}
