// Stand-in for the Spine runtime (not served as a package), written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Spine
{
    public class SkeletonData
    {
        // Parents come before their children, as in the json.
        internal List<BoneData> bones = new List<BoneData>();
        // Slot name to its bind-pose attachment name (null for none).
        internal Dictionary<String, String> slots = new Dictionary<String, String>();
        // The default skin: slot name to the attachment names it holds.
        internal Dictionary<String, HashSet<String>> skin = new Dictionary<String, HashSet<String>>();
        internal Dictionary<String, Animation> animations = new Dictionary<String, Animation>();
    }

    public class SkeletonJson
    {
        /// <summary>
        /// Attachments are kept by name only, since the renderer draws nothing, so the atlas
        /// regions are not looked up.
        /// </summary>
        public SkeletonJson(Atlas atlas)
        {
        }

        /// <summary>
        /// Reads "bones", "slots", the "default" skin and "animations" (bone rotate, translate and
        /// scale keys). An animation lasts until its latest "time" key of any kind.
        /// </summary>
        public SkeletonData ReadSkeletonData(String path)
        {
            SkeletonData data = new SkeletonData();
            using (Stream input = TitleContainer.OpenStream(path))
            using (JsonDocument document = JsonDocument.Parse(input))
            {
                JsonElement root = document.RootElement;
                JsonElement map;

                foreach (JsonElement boneMap in root.GetProperty("bones").EnumerateArray())
                {
                    String parentName = GetString(boneMap, "parent");
                    BoneData parent = parentName == null ? null : data.bones[FindBoneIndex(data, parentName)];
                    BoneData boneData = new BoneData(GetString(boneMap, "name"), parent);
                    boneData.Length = GetFloat(boneMap, "length", 0);
                    boneData.X = GetFloat(boneMap, "x", 0);
                    boneData.Y = GetFloat(boneMap, "y", 0);
                    boneData.Rotation = GetFloat(boneMap, "rotation", 0);
                    boneData.ScaleX = GetFloat(boneMap, "scaleX", 1);
                    boneData.ScaleY = GetFloat(boneMap, "scaleY", 1);
                    data.bones.Add(boneData);
                }

                if (root.TryGetProperty("slots", out map))
                {
                    foreach (JsonElement slotMap in map.EnumerateArray())
                    {
                        // Each slot keeps only its attachment name; the slot's bone and color,
                        // which the Spine runtime's slot data holds, are not read.
                        data.slots.Add(GetString(slotMap, "name"), GetString(slotMap, "attachment"));
                    }
                }

                // Only the default skin is kept, and only the names of its attachments; the Spine
                // runtime builds every skin and the attachments themselves.
                if (root.TryGetProperty("skins", out map) && map.TryGetProperty("default", out map))
                {
                    foreach (JsonProperty slotEntry in map.EnumerateObject())
                    {
                        HashSet<String> names = new HashSet<String>();
                        foreach (JsonProperty attachmentEntry in slotEntry.Value.EnumerateObject())
                        {
                            names.Add(attachmentEntry.Name);
                        }
                        data.skin.Add(slotEntry.Name, names);
                    }
                }

                if (root.TryGetProperty("animations", out map))
                {
                    foreach (JsonProperty animationEntry in map.EnumerateObject())
                    {
                        data.animations.Add(animationEntry.Name, ReadAnimation(data, animationEntry.Value));
                    }
                }
            }
            return data;
        }

        private static Animation ReadAnimation(SkeletonData data, JsonElement animationMap)
        {
            List<Animation.Timeline> timelines = new List<Animation.Timeline>();
            JsonElement bonesMap;
            // Only bone timelines are read: the slot, event and draw-order timelines that the
            // Spine runtime also loads are skipped, so they pose nothing here.
            if (animationMap.TryGetProperty("bones", out bonesMap))
            {
                foreach (JsonProperty boneEntry in bonesMap.EnumerateObject())
                {
                    int boneIndex = FindBoneIndex(data, boneEntry.Name);
                    foreach (JsonProperty timelineEntry in boneEntry.Value.EnumerateObject())
                    {
                        bool isRotate = timelineEntry.Name == "rotate";
                        if (!isRotate && timelineEntry.Name != "translate" && timelineEntry.Name != "scale")
                        {
                            throw new Exception("Invalid timeline type for a bone: " + timelineEntry.Name + " (" + boneEntry.Name + ")");
                        }
                        float defaultValue = timelineEntry.Name == "scale" ? 1 : 0;
                        Animation.Timeline timeline = new Animation.Timeline();
                        timeline.boneIndex = boneIndex;
                        timeline.type = timelineEntry.Name;
                        int n = timelineEntry.Value.GetArrayLength(), i = 0;
                        timeline.times = new float[n];
                        timeline.xs = new float[n];
                        timeline.ys = new float[n];
                        foreach (JsonElement key in timelineEntry.Value.EnumerateArray())
                        {
                            // A key's "curve" is not read, so every key runs linearly to the next,
                            // where the Spine runtime would follow stepped and bezier curves.
                            timeline.times[i] = GetFloat(key, "time", 0);
                            timeline.xs[i] = isRotate ? GetFloat(key, "angle", 0) : GetFloat(key, "x", defaultValue);
                            timeline.ys[i] = isRotate ? 0 : GetFloat(key, "y", defaultValue);
                            i++;
                        }
                        timelines.Add(timeline);
                    }
                }
            }
            return new Animation(timelines, GetLatestTime(animationMap));
        }

        private static float GetLatestTime(JsonElement element)
        {
            float latest = 0;
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty entry in element.EnumerateObject())
                {
                    latest = Math.Max(latest, entry.Name == "time" ? entry.Value.GetSingle() : GetLatestTime(entry.Value));
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in element.EnumerateArray())
                {
                    latest = Math.Max(latest, GetLatestTime(item));
                }
            }
            return latest;
        }

        private static int FindBoneIndex(SkeletonData data, String boneName)
        {
            int index = data.bones.FindIndex(boneData => boneData.Name == boneName);
            if (index < 0) throw new Exception("Bone not found: " + boneName);
            return index;
        }

        private static String GetString(JsonElement map, String name)
        {
            JsonElement value;
            return map.TryGetProperty(name, out value) ? value.GetString() : null;
        }

        private static float GetFloat(JsonElement map, String name, float defaultValue)
        {
            JsonElement value;
            return map.TryGetProperty(name, out value) ? value.GetSingle() : defaultValue;
        }
    }
}
