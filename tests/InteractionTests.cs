/*
 * Drives a standing player through focusing, carrying, dropping, throwing and activating items,
 * and checks weight limits and resource supplies. Each test builds its objects under an inactive
 * root and enables it last. It then acts only through simulated keys and mouse, and reads the
 * results from PlayerInteraction, SuitHUD, the suit resources and the physics bodies.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class InteractionTests : GameTest
{
    // A loose item (Rigidbody of the given mass) lying on the ground, built as the scene wires it.
    static Interactable Loose(string name, Vector3 position, float mass)
    {
        // The root stays inactive until pickup, activation and the Rigidbody mass are set, so the
        // item's components enable already configured. The 0.4 m cube centred at y = 0.2 rests on
        // the ground's top at y = 0.
        var root = new GameObject(name + " root");
        root.SetActive(false);
        Interactable item = Level.Item(root, name, name, position, new Vector3(0.4f, 0.4f, 0.4f));
        item.allowPickup = true;
        item.allowActivate = false;
        item.gameObject.AddComponent<Rigidbody>().mass = mass;
        root.SetActive(true);
        return item;
    }

    [Fact]
    public void FocusCarryDropThrowAndActivate()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var hud = player.GetComponent<SuitHUD>();
        Transform eye = player.GetComponent<FirstPersonController>().playerCamera.transform;
        Interactable item = Loose("Ящик", new Vector3(0f, 0.2f, 2f), 2f);
        Aim(item.transform.position);
        // Aiming alone gives focus: the label shows the display name in capitals, and the action
        // text offers pickup.
        Assert.Same(item, interaction.FocusedItem);
        Assert.Equal("ЯЩИК", hud.focusLabel.text);
        Assert.Contains("ВЗЯТЬ", hud.actionLabel.text);

        Tap(Key.F);
        Assert.Same(item, interaction.HeldItem);
        Host.Run(1.5f);
        // After 1.5 s the carried item must sit within 0.1 m of holdOffset, taken in the camera's
        // space.
        Assert.True(Vector3.Distance(item.transform.position, eye.TransformPoint(interaction.holdOffset)) < 0.1f);
        Assert.Equal("ЯЩИК", hud.carriedLabel.text);

        Tap(Key.F);
        Assert.Null(interaction.HeldItem);
        // Three seconds after the drop, the collider's bottom rests on the ground at y = 0, the
        // body is still and the item collides with the player again.
        Host.Run(3f);
        Assert.Equal(0f, item.GetComponent<Collider>().bounds.min.y, 2);
        Assert.True(item.Body.linearVelocity.magnitude < 0.01f);
        Assert.False(Physics.GetIgnoreCollision(item.GetComponent<Collider>(), player.GetComponent<Collider>()));

        Aim(item.transform.position);
        Tap(Key.F);
        Assert.Same(item, interaction.HeldItem);
        Aim(eye.position + Vector3.forward);
        Host.Run(1f);
        float before = item.transform.position.z;
        // A click while carrying throws: the hold ends that frame and the item moves forward (+Z,
        // the view direction) at over 4.5 m/s.
        Host.PressMouse();
        Host.Frame();
        Host.ReleaseMouse();
        Assert.Null(interaction.HeldItem);
        Assert.True(item.Body.linearVelocity.z > 4.5f);
        Host.Run(1f);
        float landed = item.transform.position.z;
        Assert.True(landed > before + 2f);
        // Friction in lunar gravity: about 1 m/s² of braking, so it rests some metres on and stays there.
        Host.Run(5f);
        float rest = item.transform.position.z;
        Assert.InRange(rest - landed, 1f, 9f);
        Host.Run(1f);
        Assert.Equal(rest, item.transform.position.z, 3);

        // The panel is at eye height, 1.5 m ahead. A successful press draws activationEnergy (30)
        // from the suit.
        var panel = new GameObject("Panel root");
        panel.SetActive(false);
        Interactable button = Level.Item(panel, "Panel", "Пульт", new Vector3(0f, 1.6f, 1.5f), Vector3.one * 0.5f);
        button.activationEnergy = 30f;
        int activations = 0;
        button.onActivate.AddListener(actor => activations++);
        panel.SetActive(true);
        Aim(button.transform.position);
        Assert.Same(button, interaction.FocusedItem);
        float energy = interaction.Resources.energy.Current;
        Tap(Key.E);
        Assert.Equal(1, activations);
        Assert.Equal(energy - 30f, interaction.Resources.energy.Current, 3);
        Assert.Equal("Активировать: Пульт", hud.messageLabel.text);
        // 10 is below the cost of 30, so the press is refused: the listener count stays at 1 and a
        // shortage message is set.
        interaction.Resources.energy.Set(10f);
        Tap(Key.E);
        Assert.Equal(1, activations);
        Assert.Equal("Не хватает энергии", interaction.Message);
    }

    [Fact]
    public void HeavyItemsAreRefusedLoadsSlowAndBlockJumpAndLostItemsReturn()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        var controller = player.GetComponent<FirstPersonController>();
        // 70 kg is refused and 30 kg is taken, so the carry limit lies between those masses.
        Interactable boulder = Loose("Валун", new Vector3(0f, 0.2f, 2f), 70f);
        Aim(boulder.transform.position);
        Tap(Key.F);
        Assert.Null(interaction.HeldItem);
        Assert.Equal("Слишком тяжело", interaction.Message);
        Interactable canister = Loose("Канистра", new Vector3(1f, 0.2f, 2f), 30f);
        Aim(canister.transform.position);
        Tap(Key.F);
        Assert.Same(canister, interaction.HeldItem);

        Host.Run(1f);
        Assert.True(controller.IsGrounded);
        int jumps = 0;
        controller.Jumped += () => jumps++;
        float start = player.transform.position.z;
        // Space is tapped while W stays held. With the load, no Jumped event fires, and a second
        // of walking covers under 70% of walkSpeed.
        Host.Press(Key.W);
        Tap(Key.Space);
        Host.Run(1f);
        Host.Release(Key.W);
        Assert.Equal(0, jumps);
        Assert.True(player.transform.position.z - start < 0.7f * controller.walkSpeed);

        // x = 150 is past the ground's edge at 100 m, so the piece falls off. After 8 s it must be
        // back between 1 and 5 m up instead of still falling.
        Interactable lost = Loose("Обломок", new Vector3(150f, 5f, 0f), 1f);
        Host.Run(8f);
        Assert.InRange(lost.transform.position.y, 1f, 5f);
    }

    [Fact]
    public void StationRefillsAndPickupAddsUntilEmptyThenIsDestroyed()
    {
        GameObject player = StandingPlayer();
        var interaction = player.GetComponent<PlayerInteraction>();
        SuitResources suit = interaction.Resources;
        var root = new GameObject("Supplies");
        root.SetActive(false);
        Interactable station = Level.Item(root, "Station", "Станция пополнения", new Vector3(-1f, 1f, 2f), new Vector3(0.6f, 2f, 0.6f));
        station.actionName = "Пополнить";
        station.onActivate.AddListener(station.gameObject.AddComponent<ResourceStation>().Refill);
        Interactable cell = Level.Item(root, "Cell", "Элемент питания", new Vector3(1f, 1f, 2f), Vector3.one * 0.4f);
        var pickup = cell.gameObject.AddComponent<ResourcePickup>();
        cell.onActivate.AddListener(pickup.Collect);
        root.SetActive(true);

        suit.energy.Set(20f);
        suit.oxygen.Set(30f);
        Aim(station.transform.position);
        Tap(Key.E);
        Assert.Equal(100f, suit.energy.Current);
        Assert.InRange(suit.oxygen.Current, 99.9f, 100f);
        Assert.Equal("Запасы скафандра пополнены", interaction.Message);

        // A full suit leaves the pickup at 25. At 90, it adds 10 and keeps 15. From 50, the last
        // 15 give 65 and empty the cell, which is destroyed, so Unity's == reports it as null.
        Aim(cell.transform.position);
        Tap(Key.E);
        Assert.Equal("Запас уже полный", interaction.Message);
        Assert.Equal(25f, pickup.amount);
        suit.energy.Set(90f);
        Tap(Key.E);
        Assert.Equal("Энергия +10", interaction.Message);
        Assert.Equal(15f, pickup.amount);
        suit.energy.Set(50f);
        Tap(Key.E);
        Assert.Equal(65f, suit.energy.Current);
        Assert.True(cell == null);
    }
}
