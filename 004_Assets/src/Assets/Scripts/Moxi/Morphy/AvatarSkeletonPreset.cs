/*
 * Stores, in an asset, the bone name for each body position and keeps a per-position control list
 * in step with those names. SetSkeleton fills the name fields from transforms, and GetSkeleton
 * reads the same fields back as a dictionary. UpdateBoneControlMap and CheckMoveMode both work
 * from GetSkeleton, so they only see changes made before they are called. Call SetSkeleton first,
 * then the other two.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "Avatar Skeleton Preset", menuName = "MOXI/Create Avatar Skeleton Preset")]
public class AvatarSkeletonPreset : ScriptableObject
{
    public List<BoneControlMap> boneControlMap = new List<BoneControlMap>();
    public bool EnableMoveMode = true;

    public string head;
    public string chest;
    public string leftShoulder;
    public string leftArm;
    public string leftForearm;
    public string leftHand;
    public string rightShoulder;
    public string rightArm;
    public string rightForearm;
    public string rightHand;
    public string hip;
    public string leftThigh;
    public string leftCalf;
    public string leftFoot;
    public string leftToe;
    public string rightThigh;
    public string rightCalf;
    public string rightFoot;
    public string rightToe;
    public float Smooth;
    #region editor
    [SerializeField] private bool _bFoldControllers;
    [SerializeField] private bool _bFoldBoneMapProp;
    [SerializeField] private bool _bFoldSetting;
    #endregion


    /// <summary>
    /// Only keys present in the dictionary are touched, so fields for absent positions keep their
    /// old names. Positions with no case here, such as None, are ignored.
    /// </summary>
    public void SetSkeleton(Dictionary<MoxiEnum.MoxiPosition, Transform> skeleton)
    {
        foreach (var pos in skeleton.Keys)
        {
            // A null transform stores an empty name. GetSkeleton then reports it as empty, and
            // UpdateBoneControlMap drops that position's control entry.
            string tra = skeleton[pos] != null ? skeleton[pos].name : "";
            switch (pos)
            {
                case MoxiEnum.MoxiPosition.Chest:
                    chest = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftArm:
                    leftArm = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftForearm:
                    leftForearm = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightArm:
                    rightArm = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightForearm:
                    rightForearm = tra;
                    break;
                case MoxiEnum.MoxiPosition.Hip:
                    hip = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftThigh:
                    leftThigh = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftCalf:
                    leftCalf = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightThigh:
                    rightThigh = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightCalf:
                    rightCalf = tra;
                    break;
                case MoxiEnum.MoxiPosition.Head:
                    head = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftShoulder:
                    leftShoulder = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightShoulder:
                    rightShoulder = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftWrist:
                    leftHand = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightWrist:
                    rightHand = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftFoot:
                    leftFoot = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightFoot:
                    rightFoot = tra;
                    break;
                case MoxiEnum.MoxiPosition.LeftToe:
                    leftToe = tra;
                    break;
                case MoxiEnum.MoxiPosition.RightToe:
                    rightToe = tra;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds a new 19-entry dictionary on each call. An unset field comes back as null or empty,
    /// so callers test values with IsNullOrEmpty.
    /// </summary>
    public Dictionary<MoxiEnum.MoxiPosition, string> GetSkeleton()
    {
        return new Dictionary<MoxiEnum.MoxiPosition, string>()
        {
            [MoxiEnum.MoxiPosition.Hip] = hip,
            [MoxiEnum.MoxiPosition.Chest] = chest,
            [MoxiEnum.MoxiPosition.LeftArm] = leftArm,
            [MoxiEnum.MoxiPosition.LeftForearm] = leftForearm,
            [MoxiEnum.MoxiPosition.RightArm] = rightArm,
            [MoxiEnum.MoxiPosition.RightForearm] = rightForearm,
            [MoxiEnum.MoxiPosition.LeftCalf] = leftCalf,
            [MoxiEnum.MoxiPosition.LeftThigh] = leftThigh,
            [MoxiEnum.MoxiPosition.RightCalf] = rightCalf,
            [MoxiEnum.MoxiPosition.RightThigh] = rightThigh,
            [MoxiEnum.MoxiPosition.Head] = head,
            [MoxiEnum.MoxiPosition.LeftShoulder] = leftShoulder,
            [MoxiEnum.MoxiPosition.RightShoulder] = rightShoulder,
            [MoxiEnum.MoxiPosition.LeftWrist] = leftHand,
            [MoxiEnum.MoxiPosition.RightWrist] = rightHand,
            [MoxiEnum.MoxiPosition.LeftFoot] = leftFoot,
            [MoxiEnum.MoxiPosition.RightFoot] = rightFoot,
            [MoxiEnum.MoxiPosition.LeftToe] = leftToe,
            [MoxiEnum.MoxiPosition.RightToe] = rightToe
        };
    }



    public void UpdateBoneControlMap()
    {
        Dictionary<MoxiEnum.MoxiPosition, string> skeleton = GetSkeleton();
        // The order of this list is the rank used by the final sort.
        List<MoxiEnum.MoxiPosition> positions = skeleton.Keys.ToList();

        for (int i = 0; i < positions.Count; i++)
        {
            var pos = positions[i];
            // Find returns the first entry for this position, or null if there is none.
            BoneControlMap map = boneControlMap.Find(b => b.controllerPosition == pos);
            // Adds an entry only for a named position that has no entry yet. Existing entries keep
            // whatever status they already have.
            if (!string.IsNullOrEmpty(skeleton[pos]) && pos != MoxiEnum.MoxiPosition.None && map == null)
            {
                BoneControlMap m = new BoneControlMap() { controllerPosition = pos, status = eBoneControlStatus.ENABLE };
                // Example: with 3 entries and i = 5, the new entry is appended. Either way, the
                // final sort decides the real order.
                if (i >= boneControlMap.Count)
                    boneControlMap.Add(m);
                else
                    boneControlMap.Insert(i, m);
            }
            else if (string.IsNullOrEmpty(skeleton[pos]) && map != null)
            {
                // A position whose bone name was cleared loses its control entry.
                boneControlMap.Remove(map);
            }
        }

        // Entries are ordered by each position's index in the key list. An entry whose position is
        // not a key gets IndexOf -1 and sorts first.
        boneControlMap.Sort((x, y) => positions.IndexOf(x.controllerPosition).CompareTo(positions.IndexOf(y.controllerPosition)));
    }

    /// <summary>
    /// The index refers to the list order left by UpdateBoneControlMap. An index outside the list
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public void SetBoneControlMap(int index, eBoneControlStatus method)
    {
        boneControlMap[index].status = method;
    }

    public void CheckMoveMode()
    {
        var skeleton = GetSkeleton();
        // Move mode is recomputed on every call and needs both foot names set. For example, a
        // missing right foot turns it off and logs the error.
        EnableMoveMode = !string.IsNullOrEmpty(skeleton[MoxiEnum.MoxiPosition.LeftFoot]) && !string.IsNullOrEmpty(skeleton[MoxiEnum.MoxiPosition.RightFoot]);
        if (!EnableMoveMode)
            Debug.LogError("Can't find foot, please add foot to skeleton.");
    }
}

/// <summary>
/// Marked Serializable so Unity saves the entries inside the asset's boneControlMap list.
/// </summary>
[System.Serializable]
public class BoneControlMap
{
    public MoxiEnum.MoxiPosition controllerPosition;
    public eBoneControlStatus status;
}
