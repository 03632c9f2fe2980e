/*
 * Names three log time spans: today, the last week and the last month.
 */
namespace DocuSign.PrintDriverApplication
{
    public enum LogSaveOption
    {
        Today,
        LastWeek,
        LastMonth
    };
}
