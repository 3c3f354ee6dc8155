/*
 * Plays the suit's non-spatial sounds on four AudioSources it adds to the player. Breathing and
 * ventilation loop; footsteps play as one-shots on HeadBob.Step; the valve and pack fitting clips
 * play as one-shots on controller and interaction events. Update eases an exertion value toward a
 * movement-based target, uses it to raise the breathing pitch and volume, fades both loops in over
 * fadeInDuration after each enable, and mutes them inside the base. The sources are created in
 * Awake and used by every later method. OnEnable subscribes to the events, and OnDisable
 * unsubscribes and stops all four sources. Every level passes through SoundManager.Volume.
 */
using UnityEngine;

/// <summary>
/// Локальный звук скафандра: тихое дыхание, почти неслышная вентиляция и шаги
/// меняются в зависимости от того, стоит, идёт или бежит игрок.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(FirstPersonController))]
public sealed class SuitAudio : MonoBehaviour
{
    [InspectorName("Дыхание в шлеме")]
    public AudioClip breathing;
    [Range(0f, 1f), InspectorName("Громкость дыхания")]
    public float breathingVolume = 0.23f;
    [InspectorName("Вентиляция скафандра")]
    public AudioClip ventilation;
    [Range(0f, 1f), InspectorName("Громкость вентиляции")]
    public float ventilationVolume = 0.025f;
    [InspectorName("Шаги на поверхности")]
    public AudioClip[] footsteps;
    [Range(0f, 1f), InspectorName("Громкость шагов на поверхности")]
    public float footstepVolume = 0.035f;
    [InspectorName("Шаги внутри базы")]
    public AudioClip[] baseFootsteps;
    [Range(0f, 1f), InspectorName("Громкость шагов внутри базы")]
    public float baseFootstepVolume = 0.035f;
    [InspectorName("Клапан ранца")]
    public AudioClip packValve;
    [Range(0f, 1f), InspectorName("Громкость клапана")]
    public float valveVolume = 0.32f;
    [InspectorName("Надеть ранец")]
    public AudioClip packEquip;
    [InspectorName("Снять ранец")]
    public AudioClip packUnequip;
    [Range(0f, 1f), InspectorName("Громкость креплений ранца")]
    public float packFittingVolume = 0.5f;
    [InspectorName("Плавное появление звуков (с)"), Min(0.1f)]
    public float fadeInDuration = 3f;

    FirstPersonController controller;
    PlayerInteraction interaction;
    HeadBob headBob;
    AudioSource breathSource;
    AudioSource ventilationSource;
    AudioSource footstepSource;
    AudioSource valveSource;
    float exertion;
    float ambienceFade;

    void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        interaction = GetComponent<PlayerInteraction>();
        headBob = GetComponent<HeadBob>();
        breathSource = AddSource();
        breathSource.clip = breathing;
        breathSource.loop = true;
        // OnEnable resets both loops to zero right after Awake, so this starting level is replaced
        // before the first frame.
        breathSource.volume = interaction != null && interaction.IsInsideBase
            ? 0f
            : SoundManager.Volume(breathingVolume);

        ventilationSource = AddSource();
        ventilationSource.clip = ventilation;
        ventilationSource.loop = true;
        ventilationSource.volume = interaction != null && interaction.IsInsideBase
            ? 0f
            : SoundManager.Volume(ventilationVolume);

        // One source serves the valve puffs and both pack fitting clips, and each of them sets its
        // own pitch before playing.
        valveSource = AddSource();
        footstepSource = AddSource();
    }

    AudioSource AddSource()
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f; // это звук в шлеме, поэтому он не зависит от поворота головы
        return source;
    }

    void OnEnable()
    {
        // RequireComponent guarantees the controller, so it is not null-checked; HeadBob and
        // PlayerInteraction are optional.
        controller.PackImpulseFired += PlayValve;
        if (headBob != null)
            headBob.Step += PlayFootstep;
        if (interaction != null)
        {
            interaction.PackEquipped += PlayPackEquip;
            interaction.PackUnequipped += PlayPackUnequip;
        }

        // Только что включённый компонент снова начинает плавное появление уровней.
        ambienceFade = 0f;
        breathSource.volume = 0f;
        ventilationSource.volume = 0f;
        if (breathSource.clip != null)
            breathSource.Play();
        if (ventilationSource.clip != null)
            ventilationSource.Play();
    }

    void Update()
    {
        // Высокий pitch у дыхания при беге, в покое он медленно возвращается в норму.
        float target = controller.IsSprinting ? 1f : 0.3f * controller.MovementInputAmount;
        exertion = Mathf.MoveTowards(exertion, target, Time.deltaTime * 0.8f);
        // At exertion 0.5 the pitch is 1.175, and the breathing volume factor on the next line is
        // 1.275.
        breathSource.pitch = Mathf.Lerp(1f, 1.35f, exertion);

        bool inside = interaction != null && interaction.IsInsideBase;
        // The fade rises linearly from 0 to 1; with the default 3 s it reaches half level after
        // 1.5 s.
        ambienceFade = Mathf.MoveTowards(ambienceFade, 1f, Time.deltaTime / Mathf.Max(0.1f, fadeInDuration));
        // Inside the base both loops keep playing at zero volume, so they come back without
        // restarting.
        breathSource.volume = inside ? 0f : SoundManager.Volume(breathingVolume * Mathf.Lerp(1f, 1.55f, exertion) * ambienceFade);
        ventilationSource.volume = inside ? 0f : SoundManager.Volume(ventilationVolume * ambienceFade);
    }

    void PlayValve()
    {
        if (packValve == null)
            return;
        valveSource.pitch = SoundManager.RandomPitch(0.05f);
        valveSource.PlayOneShot(packValve, SoundManager.Volume(valveVolume));
    }

    void PlayFootstep()
    {
        bool inside = interaction != null && interaction.IsInsideBase;
        // The clip set follows where the player is at the moment of each step. An empty or missing
        // set, or a null entry, skips that step silently.
        AudioClip[] clips = inside ? baseFootsteps : footsteps;
        if (clips == null || clips.Length == 0)
            return;
        var clip = clips[Random.Range(0, clips.Length)];
        if (clip == null)
            return;
        footstepSource.pitch = SoundManager.RandomPitch(0.06f);
        footstepSource.PlayOneShot(clip, SoundManager.Volume(inside ? baseFootstepVolume : footstepVolume));
    }

    void PlayPackEquip()
    {
        if (packEquip == null)
            return;

        // The pitch is reset because a previous valve puff may have left a random pitch on this
        // shared source.
        valveSource.pitch = 1f;
        valveSource.PlayOneShot(packEquip, SoundManager.Volume(packFittingVolume));
    }

    void PlayPackUnequip()
    {
        if (packUnequip == null)
            return;

        valveSource.pitch = 1f;
        valveSource.PlayOneShot(packUnequip, SoundManager.Volume(packFittingVolume));
    }

    void OnDisable()
    {
        controller.PackImpulseFired -= PlayValve;
        if (headBob != null)
            headBob.Step -= PlayFootstep;
        if (interaction != null)
        {
            interaction.PackEquipped -= PlayPackEquip;
            interaction.PackUnequipped -= PlayPackUnequip;
        }
        // Stopping here, with OnEnable calling Play again, lets a re-enabled component restart
        // both loops from its fade-in.
        breathSource.Stop();
        ventilationSource.Stop();
        footstepSource.Stop();
        valveSource.Stop();
    }
}
