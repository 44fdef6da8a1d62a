/*
 * What VerifierFunction reads back from the verifier screen: its repair and spam-trap options.
 */
namespace Email_Manager_Pro.Services.VerifierFunctions;

public interface IVerifierServiceContract
{
    bool CheckSpamTrap { get; }
    bool RepairEmailCheckBox { get; }
}
