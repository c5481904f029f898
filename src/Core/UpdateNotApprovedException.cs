/*
 * Signals that an update could not be installed machine-wide because administrator approval was
 * refused.
 */
using System;

namespace PdfCentral.Core;

public sealed class UpdateNotApprovedException : Exception
{
    public UpdateNotApprovedException()
        : base("Installing this update for everyone on this PC needs an administrator's approval, and it was not given.")
    {
    }
}
