using System.Text.Json.Serialization;

namespace SELSAREN.Desktop.Setup;

[JsonSerializable(typeof(SetupSettings))]
internal sealed partial class SetupJsonContext : JsonSerializerContext
{
}
