namespace DatabaseClient.Contracts.SelectionProvider
{
    /// <summary>
    /// How a field is compared with a value in a selection.
    /// </summary>
    public enum Is
    {
        EqualTo,

        NotEqualTo,

        LessThan,

        LessThanOrEqualTo,

        GreaterThan,

        GreaterThanOrEqualTo,

        Like
    }
}
