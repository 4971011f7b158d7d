/*
 * Main page visibility states: NotShow is 0, NotShow2 is 1 and Show is 2.
 */
namespace DeployAssistant
{
    internal enum MainPageType
    {
        NotShow = 0,
        NotShow2 = 1,
        Show,
    }
}
