/*
 * Checks whether text is a JSON object or array. After trimming, it must start and end with
 * matching braces or brackets and also parse with Newtonsoft.Json.
 */
namespace VelteRia
{
    public static class JsonHelper
    {
        public static bool IsValidJson(string strInput)
        {
            if (string.IsNullOrEmpty(strInput))
            {
                return false;
            }
            else
            {
                strInput = strInput.Trim();
                // Scalars such as 42 return false even though they are valid JSON.
                if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                    (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JToken.Parse(strInput);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
