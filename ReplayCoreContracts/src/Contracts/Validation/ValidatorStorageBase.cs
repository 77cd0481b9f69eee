using System;
using System.Collections.Generic;
using System.Globalization;

namespace Replay.Core.Contracts.Validation
{
    /// <summary>
    /// Gives the validator for a parameter by the type that <see cref="GetParameterType"/> finds for it
    /// (the parameter's runtime type unless overridden): the creator registered for that type, else
    /// <see cref="DefaultValidator"/>.
    /// </summary>
    public abstract class ValidatorStorageBase<T>
    {
        protected abstract IDictionary<Type, Func<T, ValidatorBase>> ValidatorCreators { get; }

        /// <summary>
        /// The creator for parameter types that have none of their own; null when there is none.
        /// </summary>
        protected virtual Func<T, ValidatorBase> DefaultValidator
        {
            get { return null; }
        }

        /// <exception cref="NotSupportedException">No validator is registered for the parameter's type and there is no default.</exception>
        public ValidatorBase GetValidator(T parameter)
        {
            var type = GetParameterType(parameter);
            Func<T, ValidatorBase> creator;
            if (type != null && ValidatorCreators.TryGetValue(type, out creator))
            {
                return creator(parameter);
            }

            var defaultValidator = DefaultValidator;
            if (defaultValidator != null)
            {
                return defaultValidator(parameter);
            }

            throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "No validator for '{0}'", type));
        }

        protected virtual Type GetParameterType(T parameter)
        {
            return ReferenceEquals(parameter, null) ? null : parameter.GetType();
        }
    }
}
