/*
 * Plain data record for one skeleton bone: its name, id, parent id, rotation quaternion components
 * and position.
 */
using MoxiEnum;

namespace MoxiSdk.Avatar
{
	public sealed class MoxiBone
	{
		public string BoneName;
		public MoxiPosition Id;
		public MoxiPosition ParentId;

		public float RotationW;
		public float RotationX;
		public float RotationY;
		public float RotationZ;		

		public float PositionX;
		public float PositionY;
		public float PositionZ;

        public MoxiBone()
        {

        }
    }
}
