// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
namespace Mafi.Core.Game;

public interface IConfig {
}
