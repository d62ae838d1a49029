/*
 * When a document check runs and when its result is shown. A check the user asks for always runs
 * and always shows its result. Before output it runs only with automatic checks on, and only
 * errors stop output to show the dialog; warnings do not interrupt.
 */
namespace CaldeVio;

public static partial class PreflightReviewPolicy
{
    public static bool ShouldRunCheck(bool automaticChecks, bool forOutput) => !forOutput || automaticChecks;

    public static bool ShouldShowDialog(bool hasErrors, bool forOutput) => !forOutput || hasErrors;

    /// <summary>Output may go on only without errors.</summary>
    public static bool MayContinue(bool hasErrors, bool forOutput) => forOutput && !hasErrors;
}
