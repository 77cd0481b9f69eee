namespace DatabaseClient.Contracts.SelectionProvider
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    /// <summary>
    /// A selection of records of a database client: conditions on fields, joined with AND, then <see cref="Select"/>.
    /// </summary>
    public interface ISelectionProvider<T>
        where T : class
    {
        /// <summary>Adds the condition that the field (a property of T) compares with the value as <paramref name="comparison"/> says.</summary>
        ISelectionProvider<T> Where(Expression<Func<T, object>> field, Is comparison, object value);

        /// <summary>The records that meet every condition.</summary>
        IList<T> Select();
    }
}
