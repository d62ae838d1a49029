/*
 * Forces macro-disabled automation on a late-bound Publisher application and stops the import
 * unless reading the setting back confirms it.
 */
using System;

namespace CaldeVio;

public static class PublisherAutomationSafety
{
    private const int MsoAutomationSecurityForceDisable = 3;

    public static void DisableMacros(dynamic application)
    {
        try
        {
            application.AutomationSecurity = MsoAutomationSecurityForceDisable;
            if (Convert.ToInt32(application.AutomationSecurity) !=
                MsoAutomationSecurityForceDisable)
                throw new InvalidOperationException(
                    "Publisher did not confirm macro-disabled automation.");
        }
        catch (Exception ex)
        {
            // Every failure, including the failed confirmation itself, is wrapped in a single
            // exception with the cause kept as the inner exception.
            throw new InvalidOperationException(
                "JalveLor did not open the publication because it could not disable Publisher macros for this import worker.",
                ex);
        }
    }
}
