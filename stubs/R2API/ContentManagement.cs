// Stand-in for R2API.ContentManagement, where R2API keeps the content plug-ins add. The plug-in
// imports the namespace only; ContentAddition (beside this file) does the adding.
namespace R2API.ContentManagement
{
    public static partial class R2APIContentManager
    {
    }
}
