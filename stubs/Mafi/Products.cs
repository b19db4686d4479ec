// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products;

public sealed class ProductProto : Proto {
    public ProductProto(string id) : base(id) {
    }
}

public readonly struct PartialQuantityLarge {
    public PartialQuantityLarge(decimal value) {
        Value = value;
    }

    public decimal Value { get; }

    public static PartialQuantityLarge operator +(PartialQuantityLarge left, PartialQuantityLarge right)
        => new PartialQuantityLarge(left.Value + right.Value);

    public override string ToString() => Value.ToString();
}
