namespace CyneRa.Identifiers
{
    /// <summary>
    /// Expression type of a configured rule. StoreResult posts to the first rule of either type;
    /// the history client queries only rules whose type is not 0.
    /// </summary>
    internal enum InternalExpressionType
    {
        GoodNull,
        AddressLocale
    }
}
