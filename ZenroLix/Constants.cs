namespace ZenroLix
{
    /// <summary>
    /// This class contains constants used troughout the DiskDeploy code base
    /// </summary>
    public class Constants
    {
        public static readonly string ARGS_DEBUG = "/D";
        
        /// <summary>
        /// Starts with ARGS_DEBUG, so a plain prefix test for "/D" also matches "/D=" arguments.
        /// </summary>
        public static readonly string ARGS_DEBUG_LEVEL = "/D=";
        
        public static readonly string ARGS_ID = "id=";
        
        public static readonly string ARGS_NAME = "name=";
        
        public static readonly string ARGS_IP = "ip=";
        
        public Constants()
        {
        }
    }
}
