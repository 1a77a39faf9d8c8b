/*
 * States of the check and update flow, from start through updating.
 */
namespace ConverterFWTool
{
    public enum ProgramState
    {
        start = 0,
        checking = 1,
        toolsMissFailed = 2,
        checkFailed = 3,
        updateRequired = 4,
        sameVersion = 5,
        updating = 6
    }
}
