/*
 * A screen's view model that saves its settings, so the main window can save them all on close.
 */
namespace Email_Manager_Pro.Services.GeneralFunctions;

public interface ISaveDefaultData
{
    void SaveDefaultData();
}
