/*
 * Numeric reason codes for whether a cell can be updated; the values are explicit and leave gaps,
 * so integers from the service map onto them only while they stay unchanged.
 */
namespace Pelbedex.TM1.API
{
    // see: https://www.ibm.com/support/knowledgecenter/en/SSD29G_2.0.0/com.ibm.swg.ba.cognos.tm1_rest_api.2.0.0.doc/c_tm1_rest_api_reference-v1.html#CellIsUpdateable
    public enum CellUpdateableProperty
    {
        SecurityRestricted = 1,
        UpdateCubeApplicable = 2,
        RuleIsApplied = 3,
        PicklistExists = 4,
        SandboxValueIsDifferentToBase = 5,
        NoSpreadingHold = 9,
        LeafHold = 10,
        ConsolidationSpreadingHold = 11,
        TemporarySpreadingHold = 12,
        CellIsNotUpdateable = 29
    }
}
