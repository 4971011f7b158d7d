/*
 * Plain data holder: four flags or values plus a string id.
 */
namespace DeployAssistant
{
    class CheckPackgeMsg
    {
        public bool isPst;
        public bool serviceWork;
        public string id;
        public bool isdark;
        public int themeid;
    }
}
