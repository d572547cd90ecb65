// Stand-in for the Pixiv VRoid SDK (VRoid Hub, a sign-in web service; not rebuilt): the data model of a
// VRoid Hub character that the characters screen reads. Nobody is ever signed in, so no model is ever listed.
namespace Pixiv.VroidSdk.Example
{
    /// <summary>The SDK's example scenes: nothing of them is called.</summary>
    public static class Examples { }
}

namespace Pixiv.VroidSdk.Api.DataModel
{
    public class User { public string name; }
    public class Character { public string name; public User user; }

    public class VRM0Meta
    {
        public string contact_information, reference, allowed_user_name, violent_ussage_name, sexual_ussage_name,
            commercial_ussage_name, license_name, other_permission_url;
    }

    public class VRM10Meta
    {
        public string copyright_information, avatar_permission, commercial_usage, credit_notation, modification;
        public bool allow_excessively_violent_usage, allow_excessively_sexual_usage, allow_political_or_religious_usage, allow_antisocial_or_hate_usage;
    }

    public class VrmMeta { public VRM0Meta vrm0; public VRM10Meta vrm10; }
    public class CharacterModelVersion { public string spec_version; public VrmMeta vrm_meta; }

    public class CharacterModel
    {
        public Character character;
        public CharacterModelVersion latest_character_model_version;
        public string getVRMVersion() => latest_character_model_version?.spec_version ?? "0.0";
    }
}
