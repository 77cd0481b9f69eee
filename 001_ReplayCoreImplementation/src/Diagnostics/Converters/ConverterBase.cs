/*
 * Holds the source object a converter reads from; the constructor stores it for subclasses.
 */
namespace Replay.Core.Implementation.Diagnostics.Converters
{
    public abstract class ConverterBase<TContract, TSource>
    {
        protected ConverterBase(TSource sourceObject)
        {
            SourceObject = sourceObject;
        }

        protected TSource SourceObject { get; set; }
    }
}
