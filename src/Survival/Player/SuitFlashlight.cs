/*
 * Drives a spot light as a suit flashlight that draws from the shared SuitResources energy pool.
 * Each frame Update applies inspector changes flagged by OnValidate, toggles on the key under
 * input conditions, drains energy while lit, advances the occasional flicker sequence and
 * refreshes the lamp. isOn holds the requested state; RefreshLamp derives the actual Light.enabled
 * from it together with flicker, charge and enable state, and dims the intensity at low charge.
 * SetOn refuses to light without charge or while disabled, and LightStateChanged is raised only
 * there, when isOn actually changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Фонарь скафандра на T. Батарея садится медленно, звука зажигания и щелчка нет.
/// Компонент лежит на GameObject с Light; заряд меняй через SetCharge/AddCharge.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Light))]
public sealed class SuitFlashlight : MonoBehaviour
{
    [InspectorName("Клавиша фонаря")]
    public Key toggleKey = Key.T;
    [InspectorName("Яркость"), Min(0f)]
    public float intensity = 5f;
    [InspectorName("Дальность (м)"), Min(1f)]
    public float range = 25f;
    [InspectorName("Угол луча (градусы)"), Range(15f, 100f)]
    public float spotAngle = 65f;
    [InspectorName("Цвет света")]
    public Color lightColor = new Color(0.92f, 0.96f, 1f);
    [InspectorName("Отбрасывать тени")]
    public bool castShadows = true;

    [Header("Фонарь скафандра")]
    [InspectorName("Ресурсы скафандра")]
    [Tooltip("Можно оставить пустым: ищутся на родителе игрока.")]
    public SuitResources suitResources;
    [Header("Общая энергия")]
    [InspectorName("Расход энергии в секунду"), Min(0f)]
    public float drainPerSecond = 0.5f;
    [InspectorName("Приглушать при низком заряде")]
    public bool dimAtLowCharge = true;

    [Header("Редкие перебои")]
    [InspectorName("Случайные перебои")]
    public bool flickerEnabled = true;
    [InspectorName("Интервал между перебоями (с)")]
    public Vector2 flickerInterval = new Vector2(100f, 200f);
    [InspectorName("Длительность основного отключения (с)")]
    public Vector2 flickerDuration = new Vector2(0.1f, 0.25f);
    [InspectorName("Включён при старте")]
    public bool startOn;

    Light lamp;
    FirstPersonController controller;
    bool isOn;
    bool settingsDirty;
    /// <summary>
    /// -1 means no flicker is in progress; 0 to 8 are the steps of one flicker run.
    /// </summary>
    int flickerPhase = -1;
    bool flickerDark;
    float flickerTimer;

    /// <summary>Нынешний общий заряд.</summary>
    public float CurrentCharge => suitResources != null ? suitResources.energy.Current : 0f;
    public float NormalizedCharge => suitResources != null ? suitResources.energy.Fraction : 0f;
    public bool IsOn => isOn && isActiveAndEnabled;
    public event System.Action<float> ChargeChanged;
    /// <summary>Срабатывает только при фактическом включении и выключении.</summary>
    public event System.Action<bool> LightStateChanged;

    void Awake()
    {
        lamp = GetComponent<Light>();
        controller = GetComponentInParent<FirstPersonController>();
        if (suitResources == null)
            suitResources = GetComponentInParent<SuitResources>();
        ApplyLightSettings();
        // В Awake isActiveAndEnabled ещё false, поэтому SetOn здесь погасил бы фонарь; лампу зажжёт OnEnable.
        isOn = startOn && CurrentCharge > 0f;
        ScheduleFlicker();
        if (suitResources == null)
            Debug.LogWarning("Фонарю нужны общие ресурсы. На игроке нажми «Общие ресурсы и взаимодействие».", this);
    }

    void OnEnable()
    {
        if (suitResources != null)
            suitResources.energy.Changed += OnEnergyChanged;
        RefreshLamp();
    }

    void Update()
    {
        if (settingsDirty)
        {
            ApplyLightSettings();
            settingsDirty = false;
        }

        Keyboard keyboard = Keyboard.current;
        // The key only works while the window has focus, the cursor is locked, time is running and
        // any controller is active, so it is ignored in menus and while paused.
        if (keyboard != null && toggleKey != Key.None && keyboard[toggleKey].wasPressedThisFrame &&
            Application.isFocused && Cursor.lockState == CursorLockMode.Locked && Time.timeScale > 0f &&
            (controller == null || controller.isActiveAndEnabled))
            Toggle();

        // Drain uses scaled time: at the default 0.5 per second, 10 s of light costs 5 units and a
        // paused game costs nothing.
        if (isOn && suitResources != null)
            suitResources.ConsumeEnergy(Mathf.Max(0f, drainPerSecond) * Time.deltaTime);
        // This catches an empty pool reached through this frame's drain; OnEnergyChanged does the
        // same for changes reported by the energy event.
        if (CurrentCharge <= 0f && isOn)
            SetOn(false);

        UpdateFlicker();
        RefreshLamp();
    }

    void OnEnergyChanged(float value)
    {
        if (value <= 0f && isOn)
            SetOn(false);
        ChargeChanged?.Invoke(value);
    }

    /// <summary>Сюда подключай кнопку вместо клавиши. Звук намеренно не добавляется.</summary>
    public void Toggle() => SetOn(!isOn);

    public void SetOn(bool value)
    {
        // A request to light fails when the charge is empty or the component is disabled, and no
        // event is raised unless the state changes.
        bool next = value && CurrentCharge > 0f && isActiveAndEnabled;
        bool changed = next != isOn;
        isOn = next;
        // Turning off mid-flicker ends the run and starts a fresh waiting interval.
        if (!isOn && flickerPhase >= 0)
            CancelFlicker();
        RefreshLamp();
        if (changed)
            LightStateChanged?.Invoke(isOn);
    }

    /// <summary>Добавляет заряд (например, найденной батареей); возвращает добавленное.</summary>
    public float AddCharge(float amount)
    {
        if (suitResources == null)
            return 0f;
        return suitResources.AddEnergy(amount);
    }

    public void SetCharge(float amount)
    {
        if (suitResources != null)
            suitResources.energy.Set(amount);
    }

    [ContextMenu("Пополнить общую энергию")]
    public void RechargeFull()
    {
        if (suitResources != null)
            suitResources.energy.Fill();
    }

    public void ApplyLightSettings()
    {
        if (lamp == null)
            lamp = GetComponent<Light>();
        lamp.type = LightType.Spot;
        lamp.color = lightColor;
        lamp.range = Mathf.Max(1f, range);
        lamp.spotAngle = Mathf.Clamp(spotAngle, 15f, 100f);
        // The inner cone is 55% of the outer one, so the default 65° gives a 35.75° inner cone.
        lamp.innerSpotAngle = lamp.spotAngle * 0.55f;
        lamp.shadows = castShadows ? LightShadows.Hard : LightShadows.None;
        lamp.shadowResolution = UnityEngine.Rendering.LightShadowResolution.Low;
        lamp.shadowBias = 0.03f;
        lamp.shadowNormalBias = 0.1f;
        RefreshLamp();
    }

    void RefreshLamp()
    {
        if (lamp == null)
            return;
        lamp.enabled = isOn && !flickerDark && CurrentCharge > 0f && isActiveAndEnabled;
        // Charge fractions from 0 to 0.2 map to 35%–100% intensity; for example, 10% charge gives
        // 0.675, so intensity 5 becomes 3.375. Above 20% there is no dimming.
        float dimming = dimAtLowCharge ? Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(0f, 0.2f, NormalizedCharge)) : 1f;
        lamp.intensity = Mathf.Max(0f, intensity) * dimming;
    }

    void UpdateFlicker()
    {
        if (!flickerEnabled)
        {
            if (flickerPhase >= 0)
                CancelFlicker();
            return;
        }

        if (controller != null && !controller.isActiveAndEnabled)
        {
            if (flickerPhase >= 0)
                CancelFlicker();
            return;
        }
        // While off, unfocused or paused, the timer simply holds, and any run in progress resumes
        // later.
        if (!isOn || !Application.isFocused || Time.timeScale <= 0f)
            return;

        flickerTimer -= Time.deltaTime;
        if (flickerTimer > 0f)
            return;

        // Even steps are dark and odd steps are lit, giving five dark and four lit steps. When
        // step 8 expires, the counter reaches 9, which ends the run and schedules the next one.
        flickerPhase++;
        if (flickerPhase >= 9)
        {
            flickerPhase = -1;
            flickerDark = false;
            ScheduleFlicker();
            return;
        }

        flickerDark = (flickerPhase & 1) == 0;
        if (flickerPhase == 4)
        {
            // Отдельный более долгий провал; остальные мигания вокруг него остаются короткими.
            float minimum = Mathf.Max(0.01f, flickerDuration.x);
            // Step 4 is the long dark step. Its range uses a floor of 0.01 s, and the upper bound
            // is raised to the minimum if the configured range is inverted.
            flickerTimer = Random.Range(minimum, Mathf.Max(minimum, flickerDuration.y));
        }
        else
            flickerTimer = Random.Range(0.05f, 0.1f);
    }

    void CancelFlicker()
    {
        flickerPhase = -1;
        flickerDark = false;
        ScheduleFlicker();
    }

    void ScheduleFlicker()
    {
        // The gap between runs is at least 1 s; the default range waits 100 to 200 s.
        float minimum = Mathf.Max(1f, flickerInterval.x);
        flickerTimer = Random.Range(minimum, Mathf.Max(minimum, flickerInterval.y));
    }

    void OnDisable()
    {
        if (suitResources != null)
            suitResources.energy.Changed -= OnEnergyChanged;
        // isActiveAndEnabled is already false here, so this always switches off, and it raises
        // LightStateChanged if the light was on.
        SetOn(false);
    }

    /// <summary>
    /// OnValidate only sets a flag; the settings are applied on the next Update.
    /// </summary>
    void OnValidate() => settingsDirty = true;
}
