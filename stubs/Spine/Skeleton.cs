// Stand-in for the Spine runtime (not served as a package), written from the game's calls.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class Skeleton
    {
        // In the order of SkeletonData.bones, so parents come first.
        internal List<Bone> bones = new List<Bone>();
        // Slot name to its current attachment name.
        private Dictionary<String, String> attachments = new Dictionary<String, String>();

        public SkeletonData Data { get; private set; }
        public Bone RootBone { get; private set; }
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }
        public bool FlipX { get; set; }

        /// <summary>
        /// The bones start in the bind pose of the data; the first bone is the root.
        /// </summary>
        public Skeleton(SkeletonData data)
        {
            Data = data;
            foreach (BoneData boneData in data.bones)
            {
                bones.Add(new Bone(boneData, boneData.Parent == null ? null : bones[data.bones.IndexOf(boneData.Parent)]));
            }
            RootBone = bones[0];
            R = 1;
            G = 1;
            B = 1;
            A = 1;
        }

        public Bone FindBone(String boneName)
        {
            return bones.Find(bone => bone.data.Name == boneName);
        }

        /// <summary>
        /// Throws if the default skin holds no such attachment for the slot.
        /// </summary>
        public void SetAttachment(String slotName, String attachmentName)
        {
            HashSet<String> names;
            if (!Data.skin.TryGetValue(slotName, out names) || !names.Contains(attachmentName))
            {
                throw new Exception("Attachment not found: " + attachmentName + ", for slot: " + slotName);
            }
            attachments[slotName] = attachmentName;
        }

        public void SetSlotsToBindPose()
        {
            foreach (KeyValuePair<String, String> slot in Data.slots)
            {
                attachments[slot.Key] = slot.Value;
            }
        }

        public void UpdateWorldTransform()
        {
            foreach (Bone bone in bones)
            {
                bone.UpdateWorldTransform(FlipX);
            }
        }
    }

    public class Bone
    {
        internal BoneData data;
        private Bone parent;
        // Maps this bone's local axes into the root's, y up as in the json.
        private float a, b, c, d;

        public float X { get; set; }
        public float Y { get; set; }
        public float Rotation { get; set; }
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }
        public float WorldX { get; private set; }
        public float WorldY { get; private set; }

        internal Bone(BoneData data, Bone parent)
        {
            this.data = data;
            this.parent = parent;
            X = data.X;
            Y = data.Y;
            Rotation = data.Rotation;
            ScaleX = data.ScaleX;
            ScaleY = data.ScaleY;
        }

        /// <summary>
        /// The root's X, Y are the world point itself (the game puts the entity's screen position
        /// there). The bones below it are placed y up, as in the json, and turned y down on the
        /// screen, so a child 10 above the root has WorldY = root Y - 10. Rotation is in degrees,
        /// counter-clockwise; FlipX mirrors everything about the root.
        /// </summary>
        internal void UpdateWorldTransform(bool flipX)
        {
            float radians = Rotation * (float)Math.PI / 180;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            float la = cos * ScaleX, lb = -sin * ScaleY, lc = sin * ScaleX, ld = cos * ScaleY;
            if (parent == null)
            {
                WorldX = X;
                WorldY = Y;
                a = flipX ? -la : la;
                b = flipX ? -lb : lb;
                c = lc;
                d = ld;
            }
            else
            {
                WorldX = parent.WorldX + parent.a * X + parent.b * Y;
                WorldY = parent.WorldY - (parent.c * X + parent.d * Y);
                a = parent.a * la + parent.b * lc;
                b = parent.a * lb + parent.b * ld;
                c = parent.c * la + parent.d * lc;
                d = parent.c * lb + parent.d * ld;
            }
        }
    }
}
