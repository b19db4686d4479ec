// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using Mafi.Localization;

namespace Mafi.Core.Entities.Validators;

public readonly struct EntityValidationResult {
    public static readonly EntityValidationResult Success = new EntityValidationResult(true, default);

    private EntityValidationResult(bool isSuccess, LocStrFormatted errorMessage) {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }

    public LocStrFormatted ErrorMessage { get; }

    public static EntityValidationResult CreateError(LocStrFormatted errorMessage)
        => new EntityValidationResult(false, errorMessage);
}
