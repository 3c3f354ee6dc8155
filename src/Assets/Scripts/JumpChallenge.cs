using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The start zone is this box trigger. A jump counts only if it begins inside it, and the landing
/// is measured even after leaving it.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
/// <summary>Считает дальность следующего прыжка и сравнивает её с расстоянием до флага-рекорда.</summary>
public sealed class JumpChallenge : MonoBehaviour
{
    [InspectorName("Флаг старого рекорда")] public Transform recordFlag;
    [InspectorName("Точка стартовой линии (необязательно)")] public Transform startLine;
    [InspectorName("Разрешить прыжки с ранцем")] public bool allowJetpack;
    [InspectorName("При первом побитом рекорде")] public UnityEvent onRecordBeaten;

    private FirstPersonController controller;
    private PlayerInteraction player;
    private Rigidbody body;
    private bool inStartZone;
    private bool measuring;
    private Vector3 jumpStart;
    private Vector3 jumpDirection;
    private float oldRecord;
    private float jumpStartedAt;
    /// <summary>Последний измеренный прыжок в горизонтальной проекции.</summary>
    public float LastDistance { get; private set; }
    /// <summary>Лучший результат текущей сессии в метрах.</summary>
    public float BestDistance { get; private set; }
    /// <summary>Истинно после первого перебитого рекорда.</summary>
    public bool RecordBeaten { get; private set; }

    /// <summary>Делает коллайдер зоны старта триггером.</summary>
    private void Reset()
    {
        GetComponent<BoxCollider>().isTrigger = true;
    }

    /// <summary>Начинает слушать прыжки игрока на стартовой позиции.</summary>
    private void OnTriggerEnter(Collider other)
    {
        PlayerInteraction entering = other.GetComponentInParent<PlayerInteraction>();
        // Only the player's own body collider counts. Colliders attached to other rigidbodies
        // under the player are ignored.
        if (entering == null || other.attachedRigidbody != entering.GetComponent<Rigidbody>()) return;
        // One player is tracked at a time. Re-entry by the same player only restores the zone
        // flag.
        if (player != null && player != entering) return;
        inStartZone = true;
        if (player != null) return;
        player = entering;
        controller = entering.GetComponent<FirstPersonController>();
        body = entering.GetComponent<Rigidbody>();
        if (controller == null || body == null) { StopListening(); return; }
        controller.Jumped += OnJumped;
        controller.Landed += OnLanded;
        if (recordFlag != null) player.ShowMessage($"Рекорд: {RecordDistance():0.0} м. Прыгните со старта!");
    }

    /// <summary>Следит, чтобы подписка не осталась после выхода игрока из зоны.</summary>
    private void OnTriggerExit(Collider other)
    {
        if (body == null || other.attachedRigidbody != body) return;
        inStartZone = false;
        // A player who leaves mid-jump keeps the subscription until the landing is measured.
        if (!measuring) StopListening();
    }

    /// <summary>Запоминает исходную позицию только для прыжка, начатого на стартовой линии.</summary>
    private void OnJumped()
    {
        if (!inStartZone || recordFlag == null) return;
        if (!allowJetpack && player.EquippedPack != null)
        {
            player.ShowMessage("Для зачёта снимите ранец");
            return;
        }
        Vector3 start = startLine != null ? startLine.position : GetComponent<Collider>().bounds.center;
        Vector3 record = Vector3.ProjectOnPlane(recordFlag.position - start, Vector3.up);
        // A flag within 0.1 m horizontally (squared 0.01) is rejected, so normalizing never works
        // on a near-zero vector.
        if (record.sqrMagnitude < 0.01f)
        {
            player.ShowMessage("Установите флаг дальше от старта");
            return;
        }
        // The jump is measured from the body at takeoff, while the record is measured from the
        // start line.
        jumpStart = body.position;
        jumpDirection = record.normalized;
        oldRecord = record.magnitude;
        jumpStartedAt = Time.time;
        measuring = true;
    }

    /// <summary>Сравнивает горизонтальную дистанцию с рекордом в момент фиксации приземления.</summary>
    private void OnLanded(float fallSpeed)
    {
        if (!measuring) return;
        measuring = false;
        Vector3 travelled = Vector3.ProjectOnPlane(body.position - jumpStart, Vector3.up);
        // Only progress toward the flag counts: sideways drift is ignored and backward jumps give
        // 0. Travelled (3,0,4) with direction (0,0,1) gives 4 m.
        LastDistance = Mathf.Max(0f, Vector3.Dot(travelled, jumpDirection));
        BestDistance = Mathf.Max(BestDistance, LastDistance);
        // A jump must exceed the record strictly. The event fires only on the first such jump for
        // this component.
        if (LastDistance > oldRecord)
        {
            player.ShowMessage($"Прыжок: {LastDistance:0.0} м — новый рекорд!");
            if (!RecordBeaten)
            {
                RecordBeaten = true;
                onRecordBeaten?.Invoke();
            }
        }
        else
        {
            player.ShowMessage($"Прыжок: {LastDistance:0.0} м · рекорд: {oldRecord:0.0} м");
        }
        if (!inStartZone) StopListening();
    }

    /// <summary>Возвращает текущую дистанцию до флага в горизонтальной проекции.</summary>
    private float RecordDistance()
    {
        Vector3 start = startLine != null ? startLine.position : GetComponent<Collider>().bounds.center;
        return Vector3.ProjectOnPlane(recordFlag.position - start, Vector3.up).magnitude;
    }

    /// <summary>Прерывает замер, если контроллер пропал или прыжок длится слишком долго.</summary>
    private void Update()
    {
        // A jump still unresolved after 20 s, or with a lost controller, is dropped without a
        // result.
        if (measuring && (controller == null || !controller.isActiveAndEnabled || Time.time - jumpStartedAt > 20f))
        {
            measuring = false;
            if (!inStartZone) StopListening();
        }
    }

    /// <summary>Убирает подписку на состояние при выходе со старта.</summary>
    private void StopListening()
    {
        if (controller != null)
        {
            controller.Jumped -= OnJumped;
            controller.Landed -= OnLanded;
        }
        controller = null;
        player = null;
        body = null;
        inStartZone = false;
        measuring = false;
    }

    /// <summary>Снимает подписки при выгрузке сцены.</summary>
    private void OnDisable()
    {
        StopListening();
    }
}
