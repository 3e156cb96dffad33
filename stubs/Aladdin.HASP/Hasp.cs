// Stand-in for the Sentinel HASP key API (Aladdin.HASP), which no package registry serves.
// It holds only the members that CyvoFen calls and never finds a key: Login never answers StatusOk,
// so the driver runs unlicensed. The vendor's assembly takes its place where the key API is installed.
namespace Aladdin.HASP
{
    public enum FeatureType { Default }

    public enum HaspStatus { StatusOk, HaspNotFound }

    public class HaspFeature
    {
        public HaspFeature(FeatureType type)
        {
        }
    }

    public class Hasp
    {
        public Hasp(HaspFeature feature)
        {
        }

        public HaspStatus Login(byte[] vendorCode)
        {
            // The vendor code is ignored here, whereas the real API checks it against the key.
            return HaspStatus.HaspNotFound;
        }
    }
}
