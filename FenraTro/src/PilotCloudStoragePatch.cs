/*
 * Once pilot storage is active, reports cloud storage as unsupported and skips the original
 * getter.
 */
using HarmonyLib;

namespace FenraTro;

[HarmonyPatch(typeof(FileHelpers), nameof(FileHelpers.CloudStorageSupported),
              MethodType.Getter)]
internal static class PilotCloudStoragePatch {
  static bool Prepare() => PilotStorage.Active;
  static bool Prefix(ref bool __result) {
    __result = false;
    return false;
  }
}
