/*
 * Plays the charger overload locally. The static Play shocks and pushes the local player when the
 * id matches, shakes the camera inside the ship, then adds or reuses a ChargerOverload on the
 * charger and starts Sequence. Sequence flickers the ship lights and battery cell glow with sparks
 * until ChargeCompleteAt, clears the glow override and waits out the rest of SequenceSeconds.
 * Between sequences, Update runs a hiss, a red light and occasional sparks while the network
 * handler reports the charger hot. ChargerPrompt saves a trigger's stock settings on the first
 * qualifying Sync and puts them back in Restore.
 */
namespace TheDrill.Effects;

using System.Collections;
using TheDrill.Items;
using TheDrill.Networking;
using UnityEngine;

/// <summary>Charger overload: shocks and pushes back the targeted local player, then plays sparks,
/// light flicker and a cooling hiss at the charger.</summary>
internal sealed class ChargerOverload : MonoBehaviour
{
    /// <summary>
    /// Sequence waits the 1.4 s left after ChargeCompleteAt once the flicker loop ends.
    /// </summary>
    internal const float SequenceSeconds = 3.0f;
    internal const float ChargeCompleteAt = 1.6f;

    private FxAudio _audio;
    private FxLoop _hiss;
    private FxLight _heat;
    private float _nextSpark;
    private bool _playing;
    private DrillPartItem _battery;
    /// <summary>
    /// OnDisable restores this prompt, so the trigger does not keep overridden text after the
    /// component is disabled.
    /// </summary>
    internal readonly ChargerPrompt Prompt = new();

    internal static void Play(DrillPartItem battery, int playerId, int damage)
    {
        var charger = Object.FindObjectOfType<ItemCharger>();
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local != null && !local.isPlayerDead && (int)local.playerClientId == playerId)
        {
            // Capped at health minus one so the shock cannot kill: damage 30 at health 20 deals
            // 19, and at health 1 the cap is 0 and nothing is dealt.
            int safeDamage = Mathf.Min(damage, local.health - 1);
            if (safeDamage > 0)
            {
                local.DamagePlayer(safeDamage, true, true, CauseOfDeath.Electrocution);
            }

            // Pushes away from the charger, or backwards when there is none; projecting onto the
            // ground plane and normalising gives a fixed horizontal push of 10 whatever the
            // distance.
            Vector3 away = charger != null ? local.transform.position - charger.transform.position : -local.transform.forward;
            local.externalForceAutoFade += Vector3.ProjectOnPlane(away, Vector3.up).normalized * 10f;
            if (HUDManager.Instance != null && Plugin.Cfg.EffectsEnabled.Value)
            {
                HUDManager.Instance.flashFilter = 0.4f;
            }
        }

        // The shake applies to any local player in the ship room, not just the shocked one.
        if (local != null && local.isInHangarShipRoom && Plugin.Cfg.EffectsEnabled.Value && Plugin.Cfg.CameraShake.Value && HUDManager.Instance != null)
        {
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        }

        // Without a charger, or with effects off, only the player-side effects run.
        if (charger == null || !Plugin.Cfg.EffectsEnabled.Value)
        {
            return;
        }

        // Reuses an existing component, so repeated overloads share its audio, hiss loop and
        // light.
        var overload = charger.GetComponent<ChargerOverload>() ?? charger.gameObject.AddComponent<ChargerOverload>();
        overload.StartCoroutine(overload.Sequence(charger, battery));
    }

    private void EnsureAssets()
    {
        // A non-null _audio marks that the assets were already created.
        if (_audio != null)
        {
            return;
        }

        FxAssets.Resolve();
        _audio = new FxAudio(transform);
        _hiss = new FxLoop(transform, "TheDrill_Hiss", FxAssets.Clip("SprayCanSpray", "SprayStart", "BeeZapConstant"), 7f);
        _hiss.SnapPitch(0.55f);
        _heat = FxLight.Create(transform, Vector3.zero, new Color(1f, 0.08f, 0.02f), 0.18f, 0.4f);
        // The light is checked for null here, as in Update, before flicker is set.
        if (_heat != null)
        {
            _heat.Flicker = 0.25f;
        }
    }

    private IEnumerator Sequence(ItemCharger charger, DrillPartItem battery)
    {
        EnsureAssets();
        // While _playing is true, Update suppresses the hot effects so they do not overlap the
        // flicker.
        _playing = true;
        _battery = battery;
        if (charger.zapAudio != null)
        {
            charger.zapAudio.Play();
        }

        _audio.Play(FxAssets.Clip("ElectricChairShock", "ShipTeleporterSpark"), transform.position, 0.85f);
        _audio.Play(FxAssets.Clip("BeeZapConstant", "BeeZap2"), transform.position, 0.55f);
        // Flicker the ship's lights locally while the overload runs.
        var lights = StartOfRound.Instance?.shipRoomLights;
        // Lights toggle only if they were on when the sequence began.
        bool wasOn = lights != null && lights.areLightsOn;
        float next = 0f;
        bool lit = false;
        // Elapsed advances by frame time and the loop yields each frame, so it runs for about
        // ChargeCompleteAt seconds; a toggle happens once elapsed passes next.
        for (float elapsed = 0f; elapsed < ChargeCompleteAt; elapsed += Time.deltaTime)
        {
            if (elapsed >= next)
            {
                // When lit: lights off, cell glow full and sparks; when unlit: lights on and glow
                // zero.
                lit = !lit;
                if (lights != null && wasOn && Plugin.Cfg.EffectLights.Value)
                {
                    lights.SetShipLightsOnLocalClientOnly(!lit);
                }

                if (battery != null)
                {
                    battery.cellGlowOverride = lit ? 1f : 0f;
                }

                if (lit)
                {
                    DrillEffects.Sparks(transform.position, transform.forward, 0.7f);
                }

                // The next toggle comes 0.13 to 0.26 s later, giving roughly six to twelve toggles
                // over 1.6 s.
                next = elapsed + Random.Range(0.13f, 0.26f);
            }

            yield return null;
        }

        if (lights != null && wasOn)
        {
            lights.SetShipLightsOnLocalClientOnly(true);
        }

        // Replaces the 0 and 1 flicker values with -1 and drops the battery reference before the
        // closing sound.
        ClearOverride();
        _audio.Play(FxAssets.Clip("LungMachineDisconnect", "BreakerLever2"), transform.position);
        DrillEffects.Sparks(transform.position, transform.forward);
        yield return new WaitForSeconds(SequenceSeconds - ChargeCompleteAt);
        _playing = false;
    }

    private void Update()
    {
        var network = DrillNetworkHandler.Instance;
        // Hot effects run only between sequences and only while effects are enabled.
        bool hot = !_playing && network != null && network.ChargerHot && Plugin.Cfg.EffectsEnabled.Value;
        if (hot)
        {
            EnsureAssets();
        }

        // Until the first hot frame or sequence creates the assets, there is nothing to drive.
        if (_hiss == null)
        {
            return;
        }

        // Both targets drop to zero once the charger is no longer hot, and the hiss still ticks
        // every frame after that.
        _hiss.TargetVolume = hot ? 0.11f : 0f;
        _hiss.Tick(Time.deltaTime);
        if (_heat != null)
        {
            _heat.Target = hot ? 0.8f : 0f;
        }

        if (!hot || Time.time < _nextSpark)
        {
            return;
        }

        // Idle sparks while hot come at random gaps of 2 to 5 seconds.
        _nextSpark = Time.time + Random.Range(2f, 5f);
        DrillEffects.Sparks(transform.position, transform.forward, 0.2f);
    }

    private void ClearOverride()
    {
        if (_battery != null)
        {
            _battery.cellGlowOverride = -1f;
        }

        _battery = null;
    }

    private void OnDisable()
    {
        // Passes the local player's held item, which decides whether the restored trigger stays
        // interactable.
        Prompt.Restore(GameNetworkManager.Instance?.localPlayerController?.currentlyHeldObjectServer);
        ClearOverride();
        _playing = false;
    }
}

/// <summary>Overrides the charger trigger's prompt and posture while the drill battery is held or the
/// charger is hot, and restores the stock settings afterwards.</summary>
internal sealed class ChargerPrompt
{
    /// <summary>
    /// Null until the first qualifying Sync; the fields below hold the stock values to put back.
    /// </summary>
    private InteractTrigger _trigger;
    private string _hover;
    private string _disabled;
    private bool _twoHanded;
    private bool _specialAnimation;

    /// <summary>
    /// Hot outranks charge: when hot the too-hot text shows at any charge; otherwise 99 asks to
    /// charge and 100 or more reports full.
    /// </summary>
    internal static string Label(bool hot, int charge)
        => hot ? "It's too hot to touch" : charge < 100 ? "Charge battery : [E]" : "Already fully charged";

    internal void Sync(InteractTrigger trigger, bool hot, GrabbableObject held, bool reaching = false)
    {
        var battery = held as DrillPartItem;
        bool holdingBattery = battery != null && battery.HasBattery;
        // A different trigger, or nothing left to override, restores the saved trigger first, so
        // its stock values are put back before any new capture.
        if (_trigger != null && (_trigger != trigger || (!hot && !reaching && !holdingBattery)))
        {
            Restore(held);
        }

        if (trigger == null || (!hot && !reaching && !holdingBattery))
        {
            return;
        }

        // Stock values are captured only once per override, so later Syncs never save overridden
        // values as stock.
        if (_trigger == null)
        {
            _trigger = trigger;
            _hover = trigger.hoverTip;
            _disabled = trigger.disabledHoverTip;
            _twoHanded = trigger.twoHandedItemAllowed;
            _specialAnimation = trigger.specialCharacterAnimation;
        }

        // The stock charger animation is turned off while the drill battery is held.
        trigger.specialCharacterAnimation = !holdingBattery && _specialAnimation;
        trigger.twoHandedItemAllowed = holdingBattery || _twoHanded;
        trigger.hoverTip = holdingBattery ? Label(hot, battery.Charge) : _hover;
        // Interactable only while a battery part below 100 is held and the charger is neither hot
        // nor reaching; the disabled tip checks reaching first, then hot, then full.
        trigger.interactable = !hot && !reaching && holdingBattery && battery.Charge < 100;
        trigger.disabledHoverTip = reaching ? "Charging..." : hot ? "It's too hot to touch" : "Already fully charged";
    }

    internal void Restore(GrabbableObject held)
    {
        if (_trigger == null)
        {
            return;
        }

        _trigger.specialCharacterAnimation = _specialAnimation;
        _trigger.twoHandedItemAllowed = _twoHanded;
        _trigger.hoverTip = _hover;
        _trigger.disabledHoverTip = _disabled;
        // Interactable is set from whether the held item needs a battery, not from a saved value.
        _trigger.interactable = held != null && held.itemProperties.requiresBattery;
        _trigger = null;
    }
}
