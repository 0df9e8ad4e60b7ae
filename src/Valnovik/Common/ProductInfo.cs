namespace Valnovik.Common;

/// <summary>Who a program is: its name, its maker, and the id Windows groups its windows by.</summary>
public sealed record ProductInfo(string Name, string Company, string AppUserModelId)
{
    public override string ToString() => Name;

    public static implicit operator string(ProductInfo product) => product.Name;
}
