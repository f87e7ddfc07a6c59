/*
 * Declares settings addressed by category, subcategory and code item, read as string or object,
 * written as string.
 */
namespace RalreVel.Core.Policy
{
    public interface ISecurityMasterManager
    {
        void InitSecurityMaster();
        string GetValue(string category, string subcategory, string codeItem);
        object GetSecurityMaster(string category, string subcategory, string codeItem);
        void SetSecurityMaster(string category, string subcategory, string codeItem, string value);
    }
}
