using System.Security.Cryptography;
using ValheimNpc;
using Newtonsoft.Json;
namespace FenraTro { sealed class FittingFile { public string file { get; set; } public string sha256 { get; set; } } sealed class YrsaFittingInput { public int schema { get; set; } public string artID { get; set; } public string sourceManifest { get; set; } public FittingFile wardrobe { get; set; } public FittingFile boots { get; set; } public FittingFile[] textures { get; set; } public System.Collections.Generic.Dictionary<string, float[]> adaptedGuideOrigins { get; set; } } }
