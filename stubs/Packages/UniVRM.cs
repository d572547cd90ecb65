// Stand-in for UniVRM (UniGLTF, UniVRM10, VRM, VRMShaders, UniJSON; Unity packages, not served by a registry):
// it reads a .vrm file (glTF binary: its JSON chunk) for its VRM 1.0 meta (VRMC_vrm) or VRM 0.x meta (VRM),
// and builds the avatar as a Transform hierarchy from the file's nodes with an Animator that maps the file's
// humanoid bones and a UniHumanoid.Humanoid. No meshes, no materials, no textures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UniGLTF
{
    /// <summary>A .glb file's JSON chunk.</summary>
    public class GlbFileParser
    {
        readonly string path;
        public GlbFileParser(string path) { this.path = path; }

        /// <summary>
        /// Only the JSON chunk is read. The binary chunk after it, which UniVRM's parser also reads
        /// for buffers such as meshes and images, is skipped here.
        /// </summary>
        public GltfData Parse()
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 20 || Encoding.ASCII.GetString(bytes, 0, 4) != "glTF") throw new FormatException("not a glTF binary: " + path);
            var length = BitConverter.ToInt32(bytes, 12);
            if (BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A) throw new FormatException("no JSON chunk: " + path);
            return new GltfData(JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, length)).RootElement);
        }
    }

    public class GltfData
    {
        public readonly JsonElement Json;
        public GltfData(JsonElement json) { Json = json; }

        internal JsonElement? Extension(string name) =>
            Json.TryGetProperty("extensions", out var e) && e.TryGetProperty(name, out var x) ? x : (JsonElement?)null;
        internal static string Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    }
}

namespace UniGLTF.Extensions.VRMC_vrm
{
    public enum AvatarPermissionType { onlyAuthor, onlySeparatelyLicensedPerson, everyone }
    public enum CommercialUsageType { personalNonProfit, personalProfit, corporation }
    public enum CreditNotationType { required, unnecessary }
    public enum ModificationType { prohibited, allowModification, allowModificationRedistribution }

    /// <summary>The VRM 1.0 meta.</summary>
    public class Meta
    {
        public string Name, Version, CopyrightInformation, ContactInformation, OtherLicenseUrl;
        public List<string> Authors = new List<string>(), References = new List<string>();
        public AvatarPermissionType? AvatarPermission;
        public bool? AllowExcessivelyViolentUsage, AllowExcessivelySexualUsage, AllowPoliticalOrReligiousUsage, AllowAntisocialOrHateUsage;
        public CommercialUsageType? CommercialUsage;
        public CreditNotationType? CreditNotation;
        public ModificationType? Modification;

        internal static Meta Read(JsonElement m)
        {
            bool? Flag(string n) => m.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : (bool?)null;
            T? Enum<T>(string n) where T : struct => System.Enum.TryParse(GltfData.Str(m, n), out T t) ? t : (T?)null;
            List<string> List(string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
            return new Meta
            {
                Name = GltfData.Str(m, "name"), Version = GltfData.Str(m, "version"),
                CopyrightInformation = GltfData.Str(m, "copyrightInformation"), ContactInformation = GltfData.Str(m, "contactInformation"),
                OtherLicenseUrl = GltfData.Str(m, "otherLicenseUrl"), Authors = List("authors"), References = List("references"),
                AvatarPermission = Enum<AvatarPermissionType>("avatarPermission"),
                AllowExcessivelyViolentUsage = Flag("allowExcessivelyViolentUsage"), AllowExcessivelySexualUsage = Flag("allowExcessivelySexualUsage"),
                AllowPoliticalOrReligiousUsage = Flag("allowPoliticalOrReligiousUsage"), AllowAntisocialOrHateUsage = Flag("allowAntisocialOrHateUsage"),
                CommercialUsage = Enum<CommercialUsageType>("commercialUsage"), CreditNotation = Enum<CreditNotationType>("creditNotation"),
                Modification = Enum<ModificationType>("modification"),
            };
        }
    }
}

namespace UniGLTF.Extensions.VRMC_vrm
{
    /// <summary>A VRM 1.0 file's VRMC_vrm extension.</summary>
    public class VRMC_vrm { public Meta Meta; }
}

namespace VRMShaders
{
    public interface IAwaitCaller { }
    public interface ITextureDeserializer { }
    public interface IMaterialDescriptorGenerator { }
}

namespace UniJSON
{
    /// <summary>UniVRM's JSON library: the stand-in reads JSON with System.Text.Json, nothing of it is called.</summary>
    public static class JsonParser { }
}

namespace VRM
{
    public enum AllowedUser { OnlyAuthor, ExplicitlyLicensedPerson, Everyone }
    public enum UssageLicense { Disallow, Allow }
    public enum LicenseType { Redistribution_Prohibited, CC0, CC_BY, CC_BY_NC, CC_BY_SA, CC_BY_NC_SA, CC_BY_ND, CC_BY_NC_ND, Other }

    /// <summary>The VRM 0.x meta.</summary>
    public class VRMMetaObject : ScriptableObject
    {
        public string Title, Version, Author, ContactInformation, Reference, OtherPermissionUrl, OtherLicenseUrl;
        public AllowedUser AllowedUser;
        public UssageLicense ViolentUssage, SexualUssage, CommercialUssage;
        public LicenseType LicenseType;
    }

    public class VRMData
    {
        public readonly UniGLTF.GltfData Data;
        public VRMData(UniGLTF.GltfData data)
        {
            if (data.Extension("VRM") == null) throw new NotVrm0Exception();
            Data = data;
        }
    }

    public class NotVrm0Exception : Exception { }

    public class VRMImporterContext : IDisposable
    {
        readonly VRMData vrm;
        public VRMImporterContext(VRMData vrm) { this.vrm = vrm; }

        /// <summary>
        /// In this stub createThumbnail is ignored and no thumbnail texture is made, whereas
        /// UniVRM's ReadMeta loads one when the argument is true.
        /// </summary>
        public VRMMetaObject ReadMeta(bool createThumbnail = false)
        {
            var m = vrm.Data.Extension("VRM").Value.TryGetProperty("meta", out var x) ? x : default;
            string S(string n) => UniGLTF.GltfData.Str(m, n);
            T E<T>(string n) where T : struct => Enum.TryParse(S(n), out T t) ? t : default;
            var meta = ScriptableObject.CreateInstance<VRMMetaObject>();
            meta.Title = S("title"); meta.Version = S("version"); meta.Author = S("author");
            meta.ContactInformation = S("contactInformation"); meta.Reference = S("reference");
            meta.OtherPermissionUrl = S("otherPermissionUrl"); meta.OtherLicenseUrl = S("otherLicenseUrl");
            meta.AllowedUser = E<AllowedUser>("allowedUserName");
            meta.ViolentUssage = E<UssageLicense>("violentUssageName");
            meta.SexualUssage = E<UssageLicense>("sexualUssageName");
            meta.CommercialUssage = E<UssageLicense>("commercialUssageName");
            meta.LicenseType = E<LicenseType>("licenseName");
            return meta;
        }

        /// <summary>
        /// Nothing is loaded here, so Dispose does nothing; UniVRM's context releases the textures,
        /// meshes and materials it loaded.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UniVRM10.Migration
{
    /// <summary>A VRM 0.x file's meta, as the VRM 1.0 loader hands it on.</summary>
    public class Vrm0Meta
    {
        public string title, version, author, contactInformation, reference, otherPermissionUrl, otherLicenseUrl;
        public VRM.AllowedUser allowedUser;
        public bool violentUsage, sexualUsage, commercialUsage;
        public VRM.LicenseType licenseType;
    }
}

namespace UniVRM10
{
    public enum ControlRigGenerationOption { None, Generate }

    public delegate void VrmMetaInformationCallback(Texture2D thumbnail, UniGLTF.Extensions.VRMC_vrm.Meta vrm10Meta, Migration.Vrm0Meta vrm0Meta);

    public class Vrm10Instance : MonoBehaviour { }

    /// <summary>A VRM 1.0 file's data; Parse gives null for a file that is not VRM 1.0.</summary>
    public class Vrm10Data
    {
        public UniGLTF.Extensions.VRMC_vrm.VRMC_vrm VrmExtension;

        public static Vrm10Data Parse(UniGLTF.GltfData data)
        {
            var x = data.Extension("VRMC_vrm");
            return x == null ? null : new Vrm10Data { VrmExtension = new UniGLTF.Extensions.VRMC_vrm.VRMC_vrm { Meta = UniGLTF.Extensions.VRMC_vrm.Meta.Read(x.Value.GetProperty("meta")) } };
        }
    }

    public static class Vrm10
    {
        /// <summary>
        /// In this stub controlRigGenerationOption, showMeshes and the three VRMShaders hooks
        /// change nothing, and the thumbnail given to vrmMetaInformationCallback is always null.
        /// All the work runs synchronously, so the returned task is already complete, and ct is
        /// checked only once, before the file is read, unlike UniVRM's loader, which works
        /// asynchronously.
        /// </summary>
        public static Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = true,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate, bool showMeshes = true,
            VRMShaders.IAwaitCaller awaitCaller = null, VRMShaders.ITextureDeserializer textureDeserializer = null,
            VRMShaders.IMaterialDescriptorGenerator materialGenerator = null, VrmMetaInformationCallback vrmMetaInformationCallback = null,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var data = new UniGLTF.GlbFileParser(path).Parse();
            var vrm1 = data.Extension("VRMC_vrm");
            var vrm0 = data.Extension("VRM");
            if (vrm1 == null && (vrm0 == null || !canLoadVrm0X)) throw new FormatException("not a VRM file: " + path);

            // the nodes, then the humanoid bones that name them
            var nodes = data.Json.GetProperty("nodes").EnumerateArray().ToList();
            var transforms = nodes.Select(n => new GameObject(UniGLTF.GltfData.Str(n, "name")).transform).ToList();
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].TryGetProperty("translation", out var t))
                    transforms[i].localPosition = new Vector3(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
                if (nodes[i].TryGetProperty("rotation", out var r))
                    transforms[i].localRotation = new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle());
                if (nodes[i].TryGetProperty("children", out var children))
                    foreach (var c in children.EnumerateArray()) transforms[c.GetInt32()].SetParent(transforms[i], false);
            }
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            foreach (var t in transforms.Where(t => t.parent == null)) t.SetParent(root.transform, false);

            var map = new Dictionary<HumanBodyBones, string>();
            void Bone(string name, int node)
            {
                if (Enum.TryParse(name, true, out HumanBodyBones b)) map[b] = transforms[node].name;
            }
            if (vrm1 != null)
            {
                foreach (var b in vrm1.Value.GetProperty("humanoid").GetProperty("humanBones").EnumerateObject())
                    Bone(b.Name, b.Value.GetProperty("node").GetInt32());
            }
            else
            {
                foreach (var b in vrm0.Value.GetProperty("humanoid").GetProperty("humanBones").EnumerateArray())
                    Bone(UniGLTF.GltfData.Str(b, "bone"), b.GetProperty("node").GetInt32());
            }
            root.AddComponent<Animator>().avatar = Avatar.Humanoid(map);
            root.AddComponent<UniHumanoid.Humanoid>();

            if (vrm1 != null)
                vrmMetaInformationCallback?.Invoke(null, UniGLTF.Extensions.VRMC_vrm.Meta.Read(vrm1.Value.GetProperty("meta")), null);
            else
            {
                var m = new VRM.VRMImporterContext(new VRM.VRMData(data)).ReadMeta();
                vrmMetaInformationCallback?.Invoke(null, null, new Migration.Vrm0Meta
                {
                    title = m.Title, version = m.Version, author = m.Author, contactInformation = m.ContactInformation,
                    reference = m.Reference, otherPermissionUrl = m.OtherPermissionUrl, otherLicenseUrl = m.OtherLicenseUrl,
                    allowedUser = m.AllowedUser, violentUsage = m.ViolentUssage == VRM.UssageLicense.Allow,
                    sexualUsage = m.SexualUssage == VRM.UssageLicense.Allow, commercialUsage = m.CommercialUssage == VRM.UssageLicense.Allow,
                    licenseType = m.LicenseType,
                });
            }
            return Task.FromResult(root.AddComponent<Vrm10Instance>());
        }
    }
}
