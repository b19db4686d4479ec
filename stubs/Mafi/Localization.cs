// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
namespace Mafi.Localization;

public readonly struct LocStr {
    public LocStr(string text) {
        Text = text;
    }

    public string Text { get; }

    public static implicit operator LocStrFormatted(LocStr value) => new LocStrFormatted(value.Text);
}

public readonly struct LocStrFormatted {
    public LocStrFormatted(string value) {
        Value = value;
    }

    public string Value { get; }

    public override string ToString() => Value;
}
