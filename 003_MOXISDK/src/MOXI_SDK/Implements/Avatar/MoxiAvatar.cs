/*
 * Retargets incoming sensor rotations onto an avatar skeleton and tracks foot contacts.
 * InitialSkeleton stores the rest pose and must run first. RetargetMotion remaps each rotation to
 * Unity axes, eases a per-bone filtered rotation toward it, and multiplies the result by the rest
 * rotation. UpdateSkeleton shifts the skeleton history and asks DetectContact for the active pivot
 * feet. The per-bone dictionaries are created lazily on the first RetargetMotion and dropped by
 * Reset.
 */
using MoxiSdk.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoxiSdk.Avatar
{
    public class MoxiAvatar
    {
        private MoxiSkeleton initialSkeleton;

        private MoxiSkeleton preSkeleton;
        private MoxiSkeleton currentSkeleton;
        /// <summary>
        /// Rest-pose rotation for every position; positions without a bone keep a default
        /// MxMotionData.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, MxMotionData> initialMotionData = new Dictionary<MoxiEnum.MoxiPosition, MxMotionData>();
        private Dictionary<MoxiEnum.MoxiPosition, MxMotionData> currentMotionData; // sensor 사용여부에 따라서 계산이 들어가게 되면 원래의 모션을 받아서 잘못 바뀐 quaternion 이 들어가게 됨
        /// <summary>
        /// Filtered rotation per position rather than the raw previous sample; each call moves it
        /// part of the way toward the new rotation.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, MxMotionData> preMotionData;
        /// <summary>
        /// Returned to callers and reused across calls, so its contents change on the next
        /// RetargetMotion.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, MxMotionData> retargetingData;

        private Dictionary<MoxiEnum.MoxiPosition, MxRawData> currentRawData = new Dictionary<MoxiEnum.MoxiPosition, MxRawData>();
        private AvatarMoveController moveController = new AvatarMoveController();
        private DetectContact detectContact = new DetectContact();

        /// <summary>
        /// Reference to DetectContact's array, valid only in its first inActivePivotFoot slots.
        /// </summary>
        public CPivotFoot[] pivotFoot;
        public int inActivePivotFoot;
        // Legacy variables for speed up
        private MxMotionData tempInverseMD = new MxMotionData();
        private MxMotionData tempNormalizeMD = new MxMotionData();
        private MxMotionData tempMultiMD = new MxMotionData();
        private MxMotionData tempSlerpMD = new MxMotionData();
        private MxMotionData tempResultMD = new MxMotionData();

        /// <summary>
        /// At 0 the full easing step is kept; larger values slow it down, with a floor of 0.1.
        /// </summary>
        private float smooth = 0.0f;
        internal MoxiAvatar()
        {

        }

        public void InitialSkeleton(MoxiBone[] bones)
        {
            initialSkeleton = new MoxiSkeleton();
            initialSkeleton.InitialSkeleton(bones);

            foreach (MoxiEnum.MoxiPosition position in Enum.GetValues(typeof(MoxiEnum.MoxiPosition)))
            {
                initialMotionData[position] = new MxMotionData();
            }

            foreach (MoxiBone bone in initialSkeleton.Bones)
            {
                initialMotionData[bone.Id].SetData(bone.RotationW, bone.RotationX, bone.RotationY, bone.RotationZ);
            }

            detectContact.Initial(initialSkeleton);
        }

        public void SetSmooth(float smooth)
        {
            this.smooth = smooth;
        }

        public void Reset()
        {
            // Setting these to null makes the next RetargetMotion rebuild all three dictionaries.
            currentMotionData?.Clear();
            currentMotionData = null;
            preMotionData?.Clear();
            preMotionData = null;
            retargetingData?.Clear();
            retargetingData = null;

            preSkeleton = initialSkeleton;
            currentSkeleton = initialSkeleton;
        }

        public void UpdateSkeleton(MoxiBone[] bones, float updateTime)
        {
            preSkeleton = currentSkeleton;
            currentSkeleton = new MoxiSkeleton();
            currentSkeleton.InitialSkeleton(bones);

            //top player use pivot foot api
            inActivePivotFoot = detectContact.Run(currentSkeleton, currentMotionData, preMotionData, currentRawData, updateTime); // update pivot foot and move controller
            pivotFoot = detectContact.GetActivePivotFootsRef();
        }
        
        public Dictionary<MoxiEnum.MoxiPosition, MxMotionData> RetargetMotion(Dictionary<MoxiEnum.MoxiPosition, MxMotionData> motionData)
        {          
            if(currentMotionData == null)
            {
                currentMotionData = MotionDataConverter.MappingToUnity(motionData);                
            }
            else
            {
                // Later calls reuse the existing objects and remap axes as x = -y, y = z, z = -x;
                // each incoming key must already exist from the first call.
                foreach (MoxiEnum.MoxiPosition position in motionData.Keys)
                {
                    var md = motionData[position];
                    currentMotionData[position].SetData(md.w, -md.y, md.z, -md.x);
                }                
            }

            //필요한 값을 가져온다.
            currentRawData = MoxiManager.Instance.GetRawData();

            // 새로운 모션 데이터가 들어올 때 마다 이전 모션데이터에 대한 참조변수가 초기화
            if (preMotionData == null)
            {
                // 생성
                preMotionData = new Dictionary<MoxiEnum.MoxiPosition, MxMotionData>();
                // Created with the same keys as currentMotionData.
                foreach (MoxiEnum.MoxiPosition position in currentMotionData.Keys)
                {
                    preMotionData.Add(position, new MxMotionData());
                }
            }

            if(retargetingData == null)
            {
                retargetingData = new Dictionary<MoxiEnum.MoxiPosition, MxMotionData>();
                foreach (MoxiEnum.MoxiPosition position in currentMotionData.Keys)
                {
                    retargetingData.Add(position, new MxMotionData());
                }
            }

            MoxiEnum.MoxiPosition[] keys = currentMotionData.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                // 데이터가 들어오지 않은 케이스 => identify 데이터가 들어온다.
                // wiggle bone설정에 따른 bone 차단을 위한 체크 => identify 데이터 체크가 들어가고, bone 위치가 변경되지 않는다!
                // => identify 아니면 원래 모션 그대로 따라가므로 ok.
                if (MxMotionData.identity.Equals(currentMotionData[keys[i]]) == false)
                {
                    // The delta rotation from the filtered rotation to the new one sets how far to
                    // ease.
                    MxMotionData.Inverse(preMotionData[keys[i]], ref tempInverseMD);
                    MxMotionData.Multi(tempInverseMD, currentMotionData[keys[i]], ref tempMultiMD);

                    MxMotionData.NormalizeQuaternion(tempMultiMD, ref tempNormalizeMD);

                    // origin
                    float x = (float)(Math.Max(Math.Min(((float)Math.Exp(Math.Acos(Math.Abs(tempNormalizeMD.w)) * 2 / Math.PI) - 1) * 60, 1), 0.5));

                    // option
                    x = (float)Math.Max(x * (1 - this.smooth), 0.1);

                    // The weight is x = clamp((exp(θ/π) − 1)·60, 0.5, 1) with θ = 2·acos|w| of the
                    // delta, then scaled by (1 − smooth) and floored at 0.1. A 0.01 rad delta
                    // gives 0.5 and anything beyond about 0.052 rad gives 1, so small jitter is
                    // damped more.
                    MxMotionData.Slerp(preMotionData[keys[i]], currentMotionData[keys[i]], x, ref tempSlerpMD);
                    preMotionData[keys[i]].SetData(tempSlerpMD.w, tempSlerpMD.x, tempSlerpMD.y, tempSlerpMD.z);

                    // The retargeted rotation applies the filtered rotation on top of the rest
                    // rotation.
                    MxMotionData.Multi(tempSlerpMD, initialMotionData[keys[i]], ref tempResultMD);
                    retargetingData[keys[i]].SetData(tempResultMD.w, tempResultMD.x, tempResultMD.y, tempResultMD.z);
                }
            }

            // The same dictionary instance is returned on every call.
            return retargetingData;

        }
        
        public MxVector3 GetMoveDistance()
        {
            return new MxVector3();
        }
    }
}
