/*
 * Holds the state of one game object: position, speed, health, a bit-flag status with its own
 * counter, and a four-corner collision box kept relative to the object's x and y. init resets an
 * entity for reuse, set_cbox must run before enable_collision can restore a box, and areColliding
 * tests two boxes by looking for a separating edge in either box.
 */
namespace AmazingPrincessSarah
{
    public class Entity
    {
        /// <summary>
        /// Each status is a distinct bit, so several can be combined with | and tested with &amp;,
        /// as get_status_string does.
        /// </summary>
        public const int IDLING = 0x10;
        public const int APPEARING = 0x20;
        public const int WALKING = 0x40;
        public const int FIRING = 0x100;
        public const int FIRING_AND_JUMPING = 0x200;
        public const int JUMPING = 0x400;
        public const int CLIMBING = 0x800;
        public const int HURTING = 0x1000;
        public const int DYING = 0x2000;
        public const int LIFTED = 0x4000;
        public const int THROWN = 0x8000;
        public const int PARRYING = 0x10000;
        public const int PICKING = 0x20000;
        public const int THROWING = 0x40000;
        public const int THROWING_AND_JUMPING = 0x80000;
        public const int SPECIAL_1 = 0x1000000;
        public const int SPECIAL_2 = 0x2000000;
        public const int SPECIAL_3 = 0x4000000;
        public const int SPECIAL_4 = 0x8000000;

        public int type;
        public int subtype;
        public int extra;
        public int extra2;
        public float start_x;
        public float start_y;
        public float end_x;
        public float end_y;
        public float x;
        public float y; // center of the body
        public float vx;
        public float vy;
        public float default_vx;
        public float drift_vx;
        
        public int bob_id;
        public int hp;
        public int max_hp;
        public int damage;
        public int level;
        public int status;
        public int status_counter;
        public int age_counter;
        public int duration;

        public int[] cbox_points_x = new int[4];
        public int[] cbox_points_y = new int[4];
        public int cbox_x1, cbox_y1, cbox_x2, cbox_y2; // for the boxes we don't need polygons

        public bool isLeftFacing;
        public int flickering_counter;
        public int jump_counter;
        public int father;
        public int son;
        public int seeder;

        /// <summary>
        /// Sets start_x and start_y to the spawn point, end_x and end_y to -1, fills hp to max_hp
        /// and keeps the initial vx in default_vx; status, status_counter, isLeftFacing, drift_vx,
        /// level, duration and the collision box are left as they were.
        /// </summary>
        public void init(int _type, float _x, float _y, float _vx, float _vy, int _bob_id, int _max_hp, int _damage, int _father)
        {
            type = _type;
            subtype = 0;
            extra = 0;
            extra2 = 0;
            x = _x;
            y = _y;
            start_x = x;
            start_y = y;
            end_x = -1;
            end_y = -1;
            vx = _vx;
            default_vx = _vx;
            vy = _vy;
            bob_id = _bob_id;
            max_hp = _max_hp;
            hp = max_hp;
            damage = _damage;
            age_counter = 0;
            flickering_counter = 0;
            jump_counter = 0;
            father = _father;
            son = -1;
            seeder = -1;
        }

        /// <summary>
        /// Stores the box relative to x and y and expands it into corners (x1,y1), (x2,y1),
        /// (x2,y2), (x1,y2); isSeparatingLineFound walks them in this order, so this winding
        /// decides which side of each edge counts as outside.
        /// </summary>
        public void set_cbox(int x1, int y1, int x2, int y2)
        {
            int p = 0;

            cbox_x1 = x1;
            cbox_y1 = y1;
            cbox_x2 = x2;
            cbox_y2 = y2;

            cbox_points_x[p] = cbox_x1;
            cbox_points_y[p] = cbox_y1;
            p++;

            cbox_points_x[p] = cbox_x2;
            cbox_points_y[p] = cbox_y1;
            p++;

            cbox_points_x[p] = cbox_x2;
            cbox_points_y[p] = cbox_y2;
            p++;

            cbox_points_x[p] = cbox_x1;
            cbox_points_y[p] = cbox_y2;
            p++;
        }

        /// <summary>
        /// Moves all four corners to (0,0) but keeps cbox_x1..cbox_y2 for enable_collision; every
        /// edge then has a=b=c=0, which passes the separating test, so the entity collides with
        /// nothing.
        /// </summary>
        public void disable_collision()
        {
            for (int t = 0; t < cbox_points_x.Length; t++)
            {
                cbox_points_x[t] = 0;
                cbox_points_y[t] = 0;
            }
        }

        public void enable_collision()
        {
            set_cbox(cbox_x1, cbox_y1, cbox_x2, cbox_y2);
        }

        public void set_status(int _status)
        {
            status = _status;
            status_counter = 0;
        }

        /// <summary>
        /// Each edge of ea, shifted by dx, dy into eb's frame, gives a line a*x + b*y + c; if no
        /// corner of eb makes it positive, the edge separates the boxes, and corners exactly on the
        /// line count as separated, so touching boxes do not collide. Example: both boxes
        /// (-5,-5,5,5), ea at (0,0), eb at (0,20): dy is -20, the edge from (5,-15) to (-5,-15)
        /// gives a=0, b=-10, c=-150, and eb's corners give -100 and -200, so it separates.
        /// </summary>
        private static bool isSeparatingLineFound(ref Entity ea, ref Entity eb)
        {
            int i, j;
            float a, b, c, x1, y1, x2, y2;
            float dx = ea.x - eb.x, dy = ea.y - eb.y;
            float aspect_ratio, inv_aspect_ratio;

            // With the ratio at 1 the y scaling leaves coordinates unchanged.
            aspect_ratio = 1.0f;

            inv_aspect_ratio = 1.0f / aspect_ratio;

            for (i = 0; i < 4; i++)
            {
                x1 = ea.cbox_points_x[i] + dx;
                y1 = ea.cbox_points_y[i] * inv_aspect_ratio + dy;
                x2 = ea.cbox_points_x[(i + 1) % 4] + dx;
                y2 = ea.cbox_points_y[(i + 1) % 4] * inv_aspect_ratio + dy;


                // Calculate the line through these two points
                a = y1 - y2;
                b = x2 - x1;
                c = -(a * x1 + b * y1);

                bool isTheLine = true;

                for (j = 0; j < 4; j++)
                {
                    if (a * eb.cbox_points_x[j] + b * eb.cbox_points_y[j] * inv_aspect_ratio + c > 0)
                    {
                        isTheLine = false;
                    }
                }

                if (isTheLine) return true; // is a separating line
            }

            return false;
        }

        /// <summary>
        /// Two convex boxes overlap only when no edge of either one separates them, so both
        /// directions are checked.
        /// </summary>
        public static bool areColliding(ref Entity a, ref Entity b)
        {
            return !isSeparatingLineFound(ref a, ref b) && !isSeparatingLineFound(ref b, ref a);

        }

        /// <summary>
        /// Lists the flags tested below in this fixed order, then ! when flickering_counter is
        /// nonzero, then status_counter; untested flags such as APPEARING or LIFTED do not show.
        /// Example: WALKING|JUMPING, counter 7, flickering gives "WALKING JUMPING !7".
        /// </summary>
        public string get_status_string()
        {
            string result = "";
            if ((status & IDLING) != 0)
            {
                result += "IDLING ";
            }
            if ((status & WALKING) != 0)
            {
                result += "WALKING ";
            }
            if ((status & JUMPING) != 0)
            {
                result += "JUMPING ";
            }
            if ((status & FIRING) != 0)
            {
                result += "FIRING ";
            }
            if ((status & FIRING_AND_JUMPING) != 0)
            {
                result += "FIRING_AND_JUMPING ";
            }
            if ((status & CLIMBING) != 0)
            {
                result += "CLIMBING ";
            }
            if ((status & HURTING) != 0)
            {
                result += "HURTING ";
            }
            if ((status & DYING) != 0)
            {
                result += "DYING ";
            }
            if ((status & PICKING) != 0)
            {
                result += "PICKING ";
            }
            if ((status & THROWING) != 0)
            {
                result += "THROWING ";
            }
            if ((status & PARRYING) != 0)
            {
                result += "PARRYING ";
            }
            if (flickering_counter != 0)
            {
                result += "!";
            }

            return result + status_counter;
        }
    }
}
