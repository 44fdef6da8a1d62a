/*
 * How the licence dialog ended.
 */
namespace Email_Manager_Pro.Services.GeneralFunctions;

public enum LicenseDialogResult
{
    Cancelled,
    Valid,
    Invalid
}
