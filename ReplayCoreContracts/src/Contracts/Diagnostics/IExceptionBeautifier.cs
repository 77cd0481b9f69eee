/*
 * Turns an exception, alone or with its nested exceptions, into ExceptionText.
 */
using System;

namespace Replay.Core.Contracts.Diagnostics
{
    public interface IExceptionBeautifier
    {
        ExceptionText PrettyPrintExceptionTree(Exception exception);

        ExceptionText PrettyPrintException(Exception exception);
    }
}
