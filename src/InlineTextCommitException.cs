/*
 * Exception with a fixed user-facing message and the original fault as InnerException; App's
 * dispatcher handler recognises this type, keeps the process running and shows the message.
 */
using System;

namespace CaldeVio;

/// <summary>Clear editor failure for a transient live WPF text-edit commit fault.</summary>
public sealed class InlineTextCommitException : InvalidOperationException
{
    public InlineTextCommitException(Exception inner)
        : base("The rich-text edit could not be stored safely. The live text is still open. Undo or reduce the last paste/formatting change, then save again. No new document was installed or output sent by the interrupted operation.", inner)
    {
    }
}
