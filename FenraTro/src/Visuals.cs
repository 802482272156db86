/*
 * Marker components for NPC props, each destroying its attached prop objects when the marker
 * itself is destroyed; Edda's marker also hides its ledger every frame while the hand slot holds
 * something.
 */
using UnityEngine;

namespace FenraTro;

internal sealed class EddaPropMarker : VisualInstances<EddaPropMarker> {
  internal GameObject Ledger;
  internal GameObject Keys;
  internal Transform HandSlot;
  void LateUpdate() {
    // A sheet may replace the ritual ledger when Edda wins the hand slot.
    if (Ledger != null)
      Ledger.SetActive(HandSlot == null || HandSlot.childCount == 0);
  }
  /// <summary>
  /// Null checks skip props that were never assigned or are already destroyed.
  /// </summary>
  void OnDestroy() {
    if (Ledger != null) Object.Destroy(Ledger);
    if (Keys != null) Object.Destroy(Keys);
  }
}

internal sealed class BrokkPropMarker : VisualInstances<BrokkPropMarker> {
  internal GameObject Tally;
  internal GameObject Pouch;
  void OnDestroy() {
    if (Tally != null) Object.Destroy(Tally);
    if (Pouch != null) Object.Destroy(Pouch);
  }
}

internal sealed class TradingScalesMarker : VisualInstances<TradingScalesMarker> {
  internal GameObject Scales;
  void OnDestroy() {
    if (Scales != null) Object.Destroy(Scales);
  }
}
