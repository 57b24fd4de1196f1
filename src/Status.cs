/*
 * A status holder whose code defaults to "0000", with errMsg and info left empty.
 */
namespace CityPushConsole
{
    class Status
    {
        public string statusCode = "0000";
        public string errMsg = "";
        public string info = "";
    }
}
