// Stand-in for MonoMod.Cil, the IL-editing hooks. The plug-in imports the namespace but edits no
// IL, so only the context type an IL hook would receive is here.
namespace MonoMod.Cil
{
    public partial class ILContext
    {
    }
}
