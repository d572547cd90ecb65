/*
 * A mutable triple of floats; the parameterless constructor leaves x, y and z at zero.
 */
namespace MoxiSdk.Model
{
    public class MxVector3
    {
        public float x;
        public float y;
        public float z;

        public MxVector3()
        {
        }

        public MxVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
