/*
 * Scores each bone of a skeleton frame as a possible ground contact (pivot foot) and keeps a
 * ranked list of contacts across frames. Initial records the rest-pose height of the two foot
 * bones and must run before Run. Run turns each bone's height above its rest height into a
 * probability with a tanh sigmoid and keeps the bones above 0.9 sorted by probability. The top
 * contact may only switch to another bone once the raw acceleration under the new bone peaks or
 * stays quiet for three frames. Callers read the chosen list through GetActivePivotFootsRef.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MoxiSdk.Model;
using MoxiEnum;

namespace MoxiSdk.Avatar
{
    class DetectContact
    {
        /// <summary>
        /// Rest-pose Y per position: the initial bone height for the two tracked foot positions and
        /// 0 for every other position, so other bones are measured from zero.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, float> initialHeight = new Dictionary<MoxiEnum.MoxiPosition, float>();
        /// <summary>
        /// Sigmoid centre, steepness and scale for height; with these values HeightProb drops below
        /// 0.9 at a rise of about 0.0127 above rest height.
        /// </summary>
        private const float height_o = 0.02f;
        private const float height_s = 150f;
        private const float height_m = 1.0f;

        private const float velocity_o = 0.3f;
        private const float velocity_s = 14.4f;
        private const float velocity_m = 1.0f;

        private const float velocity_p_o = 0.5f;
        private const float velocity_p_s = 14.4f;
        private const float velocity_p_m = 1.0f;

        /// <summary>
        /// A bone counts as a contact only when its probability is strictly above this value.
        /// </summary>
        private const float PivotFootProb = 0.9f;
        
        /// <summary>
        /// Threshold on the horizontal raw-acceleration norm, used to decide whether a change of
        /// top contact is accepted.
        /// </summary>
        private const float PivotFootAccThreshold = 350;

        private MoxiSkeleton initialSkeleton;

        /// <summary>
        /// The two contact bones, left first: toe bones when the skeleton has them, otherwise foot
        /// bones.
        /// </summary>
        private List<MoxiEnum.MoxiPosition> footPosition = new List<MoxiEnum.MoxiPosition>();

        // pivot
        private CPivotFoot[] prePivotFoots;
        /// <summary>
        /// Contacts of the current frame, sorted by descending probability in the first activeCount
        /// slots.
        /// </summary>
        private CPivotFoot[] curPivotFoots;
        /// <summary>
        /// Holds curPivotFoots or prePivotFoots itself, not a copy, and is null until Run first
        /// executes.
        /// </summary>
        private CPivotFoot[] activePivotFoots;
        private CPivotFoot[] pivotFootSourceData; // bone id 에 따른 pivotprobs 미리 만들어 둔 data

        // 상위에서 들어온 데이터가 이전시간과 이후시간이 차이가 없음 (노이즈)
        // 이 경우 해당 값을 넘겨주지 않고 기존의 값을 넘겨줌 
        // 하지만 게임을 하다 보면 acc 가 250 이하일 리는 없으니 이 경우 이전 값을 넘겨줌

        private List<MoxiEnum.MoxiPosition> prePivotFoot = new List<MoxiEnum.MoxiPosition>() { MoxiEnum.MoxiPosition.LeftFoot };
        /// <summary>
        /// Consecutive frames at or below the acceleration threshold while a change of top contact
        /// is pending.
        /// </summary>
        private int accNormPassCount = 0; // out of counting
        /// <summary>
        /// Highest acceleration norm seen above the threshold during a pending change; 0 means none
        /// has been seen.
        /// </summary>
        private double preNorm = 0;

        public float PositionYOffset;
        public void Initial(MoxiSkeleton skeleton)
        {
            this.initialSkeleton = skeleton;

            if (skeleton.GetBone(MoxiEnum.MoxiPosition.LeftToe) != null)
            {
                footPosition.Add(MoxiEnum.MoxiPosition.LeftToe);
            }
            else
            {
                footPosition.Add(MoxiEnum.MoxiPosition.LeftFoot);
            }

            if (skeleton.GetBone(MoxiEnum.MoxiPosition.RightToe) != null)
            {
                footPosition.Add(MoxiEnum.MoxiPosition.RightToe);
            }
            else
            {
                footPosition.Add(MoxiEnum.MoxiPosition.RightFoot);
            }

            var boneCount = skeleton.Bones.Count;
            
            // The 20 slots cover position ids 0–19, so each bone id is used directly as an index.
            int motionNumberOfBits = 20;
            pivotFootSourceData = new CPivotFoot[motionNumberOfBits];
            prePivotFoots = new CPivotFoot[motionNumberOfBits];
            curPivotFoots = new CPivotFoot[motionNumberOfBits];

            for (int i = 0; i < motionNumberOfBits; i++)
            {
                pivotFootSourceData[i] = new CPivotFoot();
                pivotFootSourceData[i].posId = (MoxiEnum.MoxiPosition)i;
                pivotFootSourceData[i].prob = 0f;
                // pre and cur start out pointing at the same shared objects; entry 0 has posId
                // None, so the first detected contact is accepted without the acceleration check.
                prePivotFoots[i] = pivotFootSourceData[i];
                curPivotFoots[i] = pivotFootSourceData[i];
            }

            // Every enum value gets an entry, so the lookup in CalProb never misses a key.
            foreach (MoxiEnum.MoxiPosition position in Enum.GetValues(typeof(MoxiEnum.MoxiPosition)))
            {
                if (footPosition.Contains(position) == true)
                {                    
                    initialHeight[position] = this.initialSkeleton.GetBonePosition(position).y;
                }
                else
                {
                    initialHeight[position] = 0f;
                }
            }
        }
        
        /// <summary>
        /// Returns 2·acos(w), the rotation angle of a unit quaternion in radians: w = 1 gives 0 and
        /// w = 0 gives π.
        /// </summary>
        public float QtoDeg(MxMotionData q)
        {
            //https://math.stackexchange.com/questions/44651/estimating-rotation-angle-from-quaternion
            return Convert.ToSingle(Math.Acos(q.w)) * (2); // radian is converted in unity system angle
        }


        /// <summary>
        /// Sigmoid running from 0.5−0.5m to 0.5+0.5m, centred on o, with steepness s.
        /// </summary>
        public float Sig(float x, float o, float s, float m)
        {
            return 0.5f + 0.5f * m * Convert.ToSingle(Math.Tanh(s * (x - o)));
        }

        /// <summary>
        /// Close to 1 at or below rest height, then falling: a rise of 0 gives about 0.9975, 0.01
        /// about 0.95, and 0.02 exactly 0.5.
        /// </summary>
        public float HeightProb(float height)
        {
            return 1.0f - Sig(height, height_o, height_s, height_m);
        }

        public float VelocityProb(float velocity, bool isPivot = false)
        {            
            return 1.0f - this.Sig(velocity, velocity_o, velocity_s, velocity_m);
        }
        
        public CPivotFoot[] GetActivePivotFootsRef()
        {
            return activePivotFoots;
        }

        /// <summary>
        /// Returns how many entries of the active array are valid; when no bone qualifies it
        /// returns 1 with the previous array, so the last top contact is kept.
        /// </summary>
        public int Run(MoxiSkeleton skeleton,
            Dictionary<MoxiEnum.MoxiPosition, MxMotionData> current, Dictionary<MoxiEnum.MoxiPosition, MxMotionData> pre, Dictionary<MoxiEnum.MoxiPosition, MxRawData> curRaw, float updateTime)
        {
            List<MoxiBone> bones = skeleton.Bones;

            int boneId = 0;
            int activeCount = 0;
            int i, j = 0;

            CPivotFoot srcPivotFoot = null;
            
            for (i=0; i<bones.Count; i++)
            {
                float prob = this.CalProb(skeleton, bones[i], current, pre, updateTime);

                if (prob > PivotFootProb)
                {
                    boneId = (int)bones[i].Id;
                    // The per-bone object is reused every frame and its prob is overwritten, so
                    // every array holding it sees the new value.
                    srcPivotFoot = pivotFootSourceData[boneId];
                    srcPivotFoot.prob = prob;

                    // Finds the first slot with a lower probability; on a tie the new entry goes
                    // after the existing ones.
                    for (j = 0; j < activeCount; j++)
                    {
                        if(prob>curPivotFoots[j].prob)
                        {
                            break;
                        }
                    }

                    if(j==activeCount)
                    {
                        curPivotFoots[activeCount] = srcPivotFoot;
                    }
                    else
                    {
                        // Shifts slots next..activeCount-1 one place right; for example, probs
                        // [0.98, 0.92] with a new 0.95 give next = 1 and [0.98, 0.95, 0.92].
                        var next = j;
                        for (j=activeCount; j> next; j--)
                        {
                            curPivotFoots[j] = curPivotFoots[j - 1];
                        }
                        curPivotFoots[next] = srcPivotFoot;
                    }
                    activeCount++;
                }
            }

            if (activeCount > 0)
            {
                // A change of top contact away from a real previous one is held back until the
                // acceleration check below agrees.
                if (prePivotFoots[0].posId != MoxiEnum.MoxiPosition.None && prePivotFoots[0].posId != curPivotFoots[0].posId)
                {
                    // Acceleration is read from the raw sensor of the new top bone's parent, so
                    // curRaw must contain that parent id.
                    var raw = curRaw[initialSkeleton.GetBone(curPivotFoots[0].posId).ParentId];
                    double accNorm = Math.Sqrt(raw.accX * raw.accX + raw.accY * raw.accY); // z 들어있지만 중력이라 무시.

                    bool bAccCheck = false;
                    // Above the threshold the rising norm is tracked, and the first drop after the
                    // peak accepts the change; for example, 400, 420, 380 accepts on the third
                    // frame.
                    if (accNorm > PivotFootAccThreshold) // 정지상태에서 acc 값이 280~290 정도로 나옴
                    {
                        // 가속이 들어오기 시작했기 때문에 count 는 무효
                        accNormPassCount = 0;
                        if (preNorm == 0)
                        {
                            preNorm = accNorm;
                        }
                        else if (accNorm >= preNorm)
                        {
                            preNorm = accNorm;
                        }
                        else // acc 값이 감소하지만 threshold 를 초과
                        { // pre 에만 값이 있었기 때문에 일단 넘기자.
                            preNorm = 0;
                            bAccCheck = true;
                        }
                    }
                    else // 이전 값이 threshold 이상, 현재 값이 threshold 이하
                    {
                        // A fall to or below the threshold right after an above-threshold frame
                        // accepts the change at once; otherwise quiet frames are counted.
                        accNormPassCount++;
                        bAccCheck = (preNorm != 0) ? true : false;
                        preNorm = 0;
                    }

                    //2. check count and if condition               
                    if (bAccCheck == true || accNormPassCount > 2) // 같은 base index 를 가진 frame duration 이 3 이상 count
                    {
                        // Accepting, after a peak or after three quiet frames in a row (for
                        // example 300, 300, 300 with no earlier peak), clears the gating state and
                        // makes the current ranking the new previous one.
                        preNorm = 0;
                        bAccCheck = false;
                        accNormPassCount = 0;

                        //copy cur to pre
                        Array.Copy(curPivotFoots, prePivotFoots, activeCount);
                        // The copy covers only activeCount slots, so prePivotFoots keeps older
                        // entries past them.
                        activePivotFoots = curPivotFoots;                        
                    }
                    else
                    {                               
                        // The change is rejected for now and the previous ranking stays active.
                        activePivotFoots = prePivotFoots;
                    }
                }
                else
                {
                    // With the same top contact, or no previous one, the ranking is accepted
                    // directly; preNorm is left as it was.
                    accNormPassCount = 0;
                    //copy cur to pre
                    Array.Copy(curPivotFoots, prePivotFoots, activeCount);
                    activePivotFoots = curPivotFoots;
                }
            }
            else // pivot 이 활성화 되어 있지 않은 경우
            {
                activePivotFoots = prePivotFoots;
                activeCount = 1;
            }
            
            return activeCount;
        }
        
        public float GetVelocity(MoxiBone bone, Dictionary<MoxiEnum.MoxiPosition, MxMotionData> current, Dictionary<MoxiEnum.MoxiPosition, MxMotionData> pre, float updateTime)
        {
            // An identity rotation for this bone falls back to its parent, recursing up the chain
            // until the parent is Hip.
            if (MxMotionData.identity.Equals(current[bone.Id]) == true && bone.ParentId != MoxiEnum.MoxiPosition.Hip)
            {
                var parent = initialSkeleton.GetBone(bone.ParentId);
                return GetVelocity(parent, current, pre, updateTime);
            }

            // Angular speed of the parent bone, the change in its rotation angle divided by
            // updateTime; for example, 0.2 and 0.1 rad over 0.05 s give 2 rad/s.
            return Math.Abs(QtoDeg(current[bone.ParentId]) - QtoDeg(pre[bone.ParentId])) / updateTime;
        }

        public float CalProb(MoxiSkeleton skeleton, MoxiBone bone, 
            Dictionary<MoxiEnum.MoxiPosition, MxMotionData> current, Dictionary<MoxiEnum.MoxiPosition, MxMotionData> pre, float updateTime)
        {
            // The velocity factor is held at 1, so the result equals the height probability.
            float velocity = 1.0f;
            // For non-foot bones initialHeight is 0, so the absolute Y is used.
            float height = bone.PositionY - initialHeight[bone.Id];            

            var probHeight = HeightProb(height);

            return probHeight * velocity;
        }

        // get initial height
        public float GetInitialHeight(MoxiEnum.MoxiPosition position)
        {
            float initNum = 0f;

            // Same rule as initialHeight: the rest Y for the two tracked foot bones, 0 otherwise.
            if (footPosition.Contains(position) == true)
            {
                initNum = this.initialSkeleton.GetBonePosition(position).y;
            }
            return initNum;
        }
    }
}
