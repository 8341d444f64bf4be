/*
 * Holds the setup values of one skeleton bone: name, optional parent, length, position, rotation
 * and scale.
 */
using System;

namespace Spine {
	public class BoneData {
		public BoneData Parent { get; private set; }
		public String Name { get; private set; }
		public float Length { get; set; }
		public float X { get; set; }
		public float Y { get; set; }
		public float Rotation { get; set; }
		public float ScaleX { get; set; }
		public float ScaleY { get; set; }

		/// <summary>
		/// Scale starts at 1 on both axes, and the other values start at 0.
		/// </summary>
		public BoneData (String name, BoneData parent) {
			if (name == null) throw new ArgumentNullException("name cannot be null.");
			Name = name;
			Parent = parent;
			ScaleX = 1;
			ScaleY = 1;
		}

		override public String ToString () {
			return Name;
		}
	}
}
