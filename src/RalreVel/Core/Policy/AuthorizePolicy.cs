/*
 * Holds the permission policy name as a single string constant.
 */
namespace RalreVel.Core.Policy
{
	public class AuthorizePolicy
	{
        public const string PERMISSION = "PERMISSION";
    }
}
