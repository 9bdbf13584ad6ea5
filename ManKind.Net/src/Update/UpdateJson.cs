using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManKind.Net.Update
{
	/// <summary>AOT-safe JSON context for the update subsystem's wire types (currently <see
	/// cref="ApplyResult"/>). Kept separate from the simulation core's wire context because the
	/// update subsystem's types live in a different namespace and its results cross the
	/// game↔bootstrapper process boundary.</summary>
	[JsonSerializable(typeof(ApplyResult))]
	internal sealed partial class UpdateJson : JsonSerializerContext
	{
	}
}
