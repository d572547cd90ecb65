/*
 * Bends a bone chain toward a target with FABRIK (forward and backward reaching). Init walks up
 * from endBone, records each bone with its rest direction, length and rest rotation, and keeps
 * _root as the parent above the chain; ResolveIK needs Init to have run first. ResolveIK works in
 * _root's space. It either straightens the chain toward an unreachable target or runs alternating
 * passes, optionally swings the middle joints toward a hint point, and then writes rotations and
 * positions back to the transforms. Subclasses override both methods and supply the hint through
 * SetHintWorldPosition.
 */
using UnityEngine;

namespace SYVEVO
{
    public class FabricIK : MonoBehaviour
    {
        public Transform endBone;
        public Transform target;
        public int chainLength = 2;
        protected Vector3 targetWorldPosition = Vector3.zero;
        protected Quaternion targetWorldRotation = Quaternion.identity;
        private Vector3 hintWorldPosition = Vector3.zero;
        public int iterations = 10;
        public float stopThreashold = 0.01f;
        /// <summary>
        /// Applied once before the iterations to pull each joint back toward its rest offset: 1
        /// restarts from the rest pose, 0 keeps the current pose.
        /// </summary>
        [Range(0, 1)] public float backRatio = 1;
        public bool bUseHint = true;
        public bool bInitOnAwake = false;
        public bool bRotateEnd = true;


        protected float _completeLength;
        /// <summary>
        /// Entry i is the distance from bone i to bone i + 1, measured at Init.
        /// </summary>
        private float[] _boneLengthArray;

        protected Transform _root;
        /// <summary>
        /// Index 0 is the topmost bone of the chain and the last index is endBone, so there are
        /// chainLength + 1 entries.
        /// </summary>
        private Transform[] _boneArray;
        private Vector3[] _positionArray;
        /// <summary>
        /// Rest offsets in root space: entry i points from bone i to bone i + 1, and the last entry
        /// points from endBone to the target position as it was at Init.
        /// </summary>
        private Vector3[] _directionArray;
        private Vector3[] _tempDirectionArray;
        protected Vector3 _offsetDirection = Vector3.zero;
        /// <summary>
        /// Per bone, Inverse(world rotation) * _root.rotation captured at Init; its inverse is the
        /// bone's rest rotation relative to _root.
        /// </summary>
        private Quaternion[] _bonesInitialRotation;
        private Quaternion _targetInitialRotation;

        void Awake()
        {
            //Just for test
            if (bInitOnAwake)
            {
                Init();
            }
        }

        public virtual void Init()
        {
     
            if (endBone == null)
            {
                endBone = this.transform;
            }

            _boneArray = new Transform[chainLength + 1];
            _positionArray = new Vector3[chainLength + 1];
            _boneLengthArray = new float[chainLength];
            _directionArray = new Vector3[chainLength + 1];
            _tempDirectionArray = new Vector3[chainLength + 1];
            _bonesInitialRotation = new Quaternion[chainLength + 1];

            _root = endBone;



            int tempChainLength = 0;
            // Climbs chainLength + 1 parents, so _root ends as the parent of the topmost chain
            // bone.
            for (int i = 0; i <= chainLength; i++)
            {
                if (_root == null)
                {
                    // Example: with chainLength 2 and an endBone that has one ancestor, _root is
                    // null on the third step, so chainLength becomes 1 and Init reruns; _root then
                    // ends null and the root-space helpers work in world space.
                    chainLength = tempChainLength - 1;   // the top bone has no parent
                    Debug.LogWarning("chainLength overflow");
                    Init();
                    return;
                }

                //Current a n level from ik bone
                _root = _root.parent;
                tempChainLength++;
            }

            _targetInitialRotation = Quaternion.identity;
            targetWorldPosition = endBone.position;
  
           
            if (target != null)
            {
                targetWorldPosition= target.position;
            }

            Transform current = endBone;
            _completeLength = 0;


            // Filled from endBone upward; _completeLength sums only the chainLength bone lengths
            // and leaves out the end-to-target offset.
            for (int i = _boneArray.Length - 1; i >= 0; i--)
            {
                _boneArray[i] = current;
                _bonesInitialRotation[i] = getRootSpaceRotation(current);

                //The ik bone is the last bone
                if (i == _boneArray.Length - 1)
                {
                    _directionArray[i] = getRootSpacePosition(targetWorldPosition) - getRootSpacePosition(current);
                }
                else
                {
                    //The direction of next bone
                    _directionArray[i] = getRootSpacePosition(_boneArray[i + 1]) - getRootSpacePosition(current);
                    _boneLengthArray[i] = _directionArray[i].magnitude;
                    _completeLength += _boneLengthArray[i];
                }

                current = current.parent;
            }
        }
        
        public void SetTargetInitialRotation(Quaternion q)
        {
            _targetInitialRotation = q; 
        }
        
        public void SetTargetWorldPosition(Vector3 pos)
        {
            targetWorldPosition = pos;
        }
        
        public void SetTargetWorldRotation(Quaternion rot)
        {
            targetWorldRotation = rot;
        }

        public void SetHintWorldPosition(Vector3 pos)
        {
            hintWorldPosition = pos;
        }

        public Vector3 GetHintWorldPosition()
        {
            return hintWorldPosition;
        }

        public virtual void ResolveIK()
        {
            if (target != null)
            {
                targetWorldPosition = target.position;
                targetWorldRotation = target.rotation;
            }

            // Reruns Init when chainLength was changed after the last Init, so the arrays match
            // the new size.
            if (_boneLengthArray.Length != chainLength)
            {
                Init();
            }

            //Get current position
            for (int i = 0; i < _boneArray.Length; i++)
            {
                //_boneArray[i] should not be Vector3
                _positionArray[i] = getRootSpacePosition(_boneArray[i]);
            }

          

            Vector3 targetPosition = getRootSpacePosition(targetWorldPosition);

            Vector3 targetDirection = targetPosition - getRootSpacePosition(_boneArray[0]);

            //Where _boneArray[0] is the IK bone

            float targetLength = targetDirection.sqrMagnitude;
            // The comparison below uses squared distances. For example, two bones of 0.4 give 0.64
            // + 0.1 = 0.74, so a target farther than about 0.86 from bone 0 makes the chain lie
            // straight along the line to it.
            float completeLengthError = 0.1f;
            float sqrCompleteLength = _completeLength * _completeLength;
            float sqrStopThreshold = stopThreashold * stopThreashold;
            //The target is out of range.;
            if (targetLength >= sqrCompleteLength + completeLengthError)
            {
                Vector3 directionVectorFromIkBoneToTarget = targetPosition - _positionArray[0];
                directionVectorFromIkBoneToTarget.Normalize();
                for (int i = 1; i < _positionArray.Length; i++)
                {
                    _positionArray[i] = _positionArray[i - 1] + directionVectorFromIkBoneToTarget * _boneLengthArray[i-1];
                }

            }

            //FORWARD AND BACKWARD REACHING
            //_positionArray[i + 1] is the _position of child bone
            //_positionArray[i] is the position of current bone
            //target position is something
            else
            {
                // Runs parents first, so each child is lerped toward its parent's already-updated
                // position plus the rest offset.
                for (int i = 0; i < _positionArray.Length - 1; i++)
                {
                    _positionArray[i + 1] = Vector3.Lerp(_positionArray[i + 1], _positionArray[i] + _directionArray[i],
                        backRatio);
                }

                for (int iteration = 0; iteration < iterations; iteration++)
                {

                    // Backward pass: pins the end at the target and places each joint one bone
                    // length from its child. Index 0 is never moved in either pass, so the chain
                    // stays anchored at its top bone.
                    for (int i = _positionArray.Length - 1; i > 0; i--)
                    {
                        if (i == _positionArray.Length - 1)
                            _positionArray[i] = targetPosition;
                        else
                        {
                            targetDirection = _positionArray[i] - _positionArray[i + 1];
                            targetDirection.Normalize();
                            _tempDirectionArray[i] = -targetDirection;
                            // bugfix
                            _positionArray[i] = _positionArray[i + 1] + targetDirection * _boneLengthArray[i];
                        }
                    }

                    // Forward pass: from bone 1 outward, each joint is placed one bone length from
                    // its parent. This keeps lengths exact and can pull the end off the target
                    // again.
                    for (int i = 1; i < _positionArray.Length; i++)
                    {
                        targetDirection = _positionArray[i] - _positionArray[i - 1];
                        targetDirection.Normalize();

                        _positionArray[i] = _positionArray[i - 1] + targetDirection * _boneLengthArray[i - 1];
                    }

                    //Check if Error is negligible
                    targetDirection = _positionArray[_positionArray.Length - 1] - targetPosition;

                    // Ends early once the end is within stopThreashold of the target; otherwise
                    // every iteration runs.
                    if (targetDirection.sqrMagnitude < sqrStopThreshold)
                    {
                        break;
                    }
                }
            }

            //Point the magenta tip to a close projection of the hintVector, making a backflip
            //2nd FABRIK Step, until it satisfies constraint
            if (bUseHint)
            {
                Vector3 hintPoint = getRootSpacePosition(hintWorldPosition);
            
                // Only interior joints are swung; with chainLength 2 that is the single middle
                // joint.
                for (int i = 1; i < _positionArray.Length - 1; i++)
                {
                    Plane plane = new Plane(_positionArray[i + 1] - _positionArray[i - 1], _positionArray[i - 1]);
                    Vector3 projectedHintPoint =
                        plane.ClosestPointOnPlane(hintPoint) - _positionArray[i - 1];
                    float angle = Vector3.SignedAngle(plane.ClosestPointOnPlane(_positionArray[i]) - _positionArray[i - 1],
                        projectedHintPoint, plane.normal);
                    // The axis passes through joint i - 1 along the line to joint i + 1, so both
                    // neighbours stay one bone length away while joint i turns toward the
                    // projected hint.
                    _positionArray[i] = Quaternion.AngleAxis(angle, plane.normal) *
                                        (_positionArray[i] - _positionArray[i - 1]) +
                                        _positionArray[i - 1];
                }
            }

            int targetPos = _positionArray.Length - 1;

            if (bRotateEnd)
            {
                //set position amd rotation
                for (int i = 0; i < _positionArray.Length; i++)
                {   
                    //LastRotation Implement. 
                    if (i == targetPos)
                    {
                        // The end bone takes the target rotation directly in world space, not
                        // through root space.
                        _boneArray[i].rotation = targetWorldRotation;
                    }
                    //mentain local position of the target, reset 
                    else
                    {                
                        targetDirection = _positionArray[i + 1] - _positionArray[i];
                        // Gives _root.rotation * FromTo(rest direction, solved direction) * (rest
                        // rotation relative to _root), so the rest pose is turned until the bone
                        // points at its solved child.
                        setRootSpaceRotation(_boneArray[i],
                            Quaternion.FromToRotation(_directionArray[i], targetDirection) *
                            Quaternion.Inverse(_bonesInitialRotation[i]));

                    }
                
                    // Parents come first in this loop and moving a parent carries its children, so
                    // each child's position is set explicitly afterwards.
                    setRootSpacePosition(_boneArray[i], _positionArray[i]);
                }
            }
            else
            {
                //set position amd rotation
                for (int i = 0; i < _positionArray.Length; i++)
                {   
                    //mentain local position of the target, reset 
                    if(i < targetPos)
                    {                
                        // Same as above, except the end bone keeps whatever rotation it has after
                        // its parents turn.
                        targetDirection = _positionArray[i + 1] - _positionArray[i];
                        setRootSpaceRotation(_boneArray[i],
                            Quaternion.FromToRotation(_directionArray[i], targetDirection) *
                            Quaternion.Inverse(_bonesInitialRotation[i]));

                    }
                
                    setRootSpacePosition(_boneArray[i], _positionArray[i]);
                }

            }
        }


        /// <summary>
        /// Maps a world point into _root's frame using rotation and translation only, ignoring
        /// scale; with no _root the point stays in world space.
        /// </summary>
        Vector3 getRootSpacePosition(Vector3 currentPosition)
        {
            if (_root == null)
                return currentPosition;
            else
                return Quaternion.Inverse(_root.rotation) * (currentPosition - _root.position);
        }

        //get _boneArray rootspace position
        Vector3 getRootSpacePosition(Transform current)
        {
            if (_root == null)
                return current.position;
            else
                return Quaternion.Inverse(_root.rotation) * (current.position - _root.position);
        }

        void setRootSpacePosition(Transform current, Vector3 position)
        {
            if (_root == null)
            {
                current.position = position;
            }
            else
            {
                current.position = _root.rotation * position + _root.position;
            }
        }

        private Quaternion getRootSpaceRotation(Transform current)
        {
            if (_root == null)
                return Quaternion.Inverse(current.rotation);
            else
            {
                return Quaternion.Inverse(current.rotation) * _root.rotation;
            }
        }

        /// <summary>
        /// Reverses the root-space mapping by prefixing _root.rotation; used with values built from
        /// _bonesInitialRotation.
        /// </summary>
        private void setRootSpaceRotation(Transform current, Quaternion rotation)
        {
            if (_root == null)
                current.rotation = rotation;
            else
            {
                current.rotation = _root.rotation * rotation;
            }
        }
    }
}
