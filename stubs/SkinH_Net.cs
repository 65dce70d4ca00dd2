// Stand-in for SkinSharp's SkinH_Net, a Windows skin engine that no package registry serves.
// It only lets frmUpdate run: Attach() leaves the look of the windows as it is.
namespace SkinSharp
{
    public class SkinH_Net
    {
        public void Attach()
        {
        }
    }
}
