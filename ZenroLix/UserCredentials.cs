/*
 * Joins Domain and Username as Domain\Username or Username@Domain; neither method reads Password.
 */
namespace ZenroLix
{
    public class UserCredentials
    {
        public string Username, Password, Domain;
        public string ToNtFormat()
        {
            return Domain + "\\" + Username; 
        }

        public string ToNewFormat()
        {
            return Username + "@" + Domain; 
        }
    }
}
