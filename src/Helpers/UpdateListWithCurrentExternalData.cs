/*
 * Options for adding new contacts and choosing updated fields when a list is refreshed from
 * external data.
 */
namespace CcaAPI.Helpers
{
    public enum UpdateListWithCurrentExternalDataAddNewContactsType
    {
        None = 0,
        All = 1,
        Limited = 2
    }

    public enum UpdateListWithCurrentExternalDataFieldUpdateType
    {
        None = 0,
        All = 1,
        Dynamic = 2,
        Export = 3,
        Specific = 4
    }
}
