/*
 * Sets the bend hint of a leg IK chain from the foot's own twist, then runs the base FABRIK solve.
 * Init records the chain root's rest rotation relative to baseTransform. Each ResolveIK rotates
 * baseTransform.right by how far footRoot has turned away from that rest relation. It crosses the
 * result with the foot-to-target line and puts the hint 0.5 units from the foot-target midpoint
 * along that direction.
 */
using UnityEngine;

namespace SYVEVO
{
    public class FabricFootIK : FabricIK
    {
        public enum eFootType
        {
            LEFT_FOOT,
            RIGHT_FOOT,
        }

        // Point from to foot
        public Transform baseTransform;
        //Point from Heal to toe
        public Transform footRoot;
        public eFootType footType;
    
        private Quaternion _rootDefaultRotationInBase;
    
        public override void Init()
        {
            base.Init();
            // Must follow base.Init, because that call sets _root. The stored value is the root's
            // rotation expressed in baseTransform's frame.
            _rootDefaultRotationInBase = Quaternion.Inverse(baseTransform.rotation) * _root.rotation;
        }

        public override void ResolveIK()
        {
            Quaternion currentFootRotationInWorld = baseTransform.rotation * _rootDefaultRotationInBase;
            // Rotation that carries the rest-derived orientation onto footRoot's current one; for
            // example, identity when the foot has not turned relative to baseTransform.
            Quaternion offsetToCurrentFoot = footRoot.rotation * Quaternion.Inverse(currentFootRotationInWorld);
            Vector3 offsetDirectionVector = baseTransform.right;
            Vector3 offsetDirectionVectorAffectByFoot = offsetToCurrentFoot * offsetDirectionVector;
            if (footType == eFootType.RIGHT_FOOT)
            {
                offsetDirectionVectorAffectByFoot = -offsetDirectionVectorAffectByFoot;
            }
            Debug.DrawLine(footRoot.position, footRoot.position + offsetDirectionVectorAffectByFoot);
            if (target != null)
            {
                targetWorldPosition = target.position;   // the hint follows a moving target
            }
            Vector3 oldTargetWorldPosition = targetWorldPosition;
            Vector3 footToTargetVector = targetWorldPosition - footRoot.position;
            Vector3 middlePoint = (targetWorldPosition + footRoot.position) * 0.5f;
            footToTargetVector.Normalize();

            Vector3 offsetCrossVector = Vector3.one;
            // Combined with the negation above, both branches reduce to Cross(rotated base right,
            // footToTargetVector), because Cross(a, -b) equals Cross(b, a).
            if (footType == eFootType.RIGHT_FOOT)
            {
                offsetCrossVector = Vector3.Cross(footToTargetVector, offsetDirectionVectorAffectByFoot);
            }
            else
            {
                offsetCrossVector = Vector3.Cross(offsetDirectionVectorAffectByFoot, footToTargetVector);
            }

            offsetCrossVector.Normalize();
            Debug.DrawLine(middlePoint, middlePoint + offsetCrossVector);
            // The hint lies 0.5 world units from the midpoint, perpendicular to the foot-to-target
            // line.
            float offsetLength =0.5f;
            Vector3 finalOffsetPoint = middlePoint + offsetCrossVector * offsetLength;
            Debug.DrawLine(middlePoint, targetWorldPosition, Color.red);
            _offsetDirection = offsetCrossVector;
            SetHintWorldPosition(finalOffsetPoint);

            base.ResolveIK();
            // Puts back the position read before base.ResolveIK, which reloads targetWorldPosition
            // from target itself.
            targetWorldPosition = oldTargetWorldPosition;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(GetHintWorldPosition(), 0.1f);
        }
    }
}
