// Stand-in of the script hook's entity classes (not the real library): Entity, Ped, Vehicle,
// Prop, Model, Blip, groups and weapons, each a thin view of a record in StandIn.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public abstract class PoolObject
    {
        protected PoolObject(int handle) { Handle = handle; }
        public int Handle { get; protected set; }
        public abstract bool Exists();
        public abstract void Delete();
    }

    public abstract class Entity : PoolObject, IEquatable<Entity>
    {
        protected Entity(int handle) : base(handle) { }

        internal EntityData D => StandIn.Get(Handle) ?? Dead;
        private static readonly EntityData Dead = new EntityData { Exists = false, Dead = true, Health = 0 };

        public static Entity FromHandle(int handle)
        {
            EntityData d = StandIn.Get(handle);
            if (d == null) return null;
            switch (d.Kind)
            {
                case EntityKind.Ped: return new Ped(handle);
                case EntityKind.Vehicle: return new Vehicle(handle);
                default: return new Prop(handle);
            }
        }

        public override bool Exists() => StandIn.Get(Handle) != null;
        public override void Delete() => StandIn.Delete(Handle);
        public void MarkAsNoLongerNeeded() => D.Persistent = false;

        public Model Model => new Model(D.Model);
        public Vector3 Position { get => D.Position; set => StandIn.Move(D, value); }
        public float Heading { get => D.Heading; set => D.Heading = value; }
        public Vector3 Velocity { get => D.Velocity; set => D.Velocity = value; }
        public float Speed { get => D.Speed; set => D.Speed = value; }
        public int Health { get => D.Health; set { D.Health = value; if (value <= 0 && D.Kind == EntityKind.Ped) StandIn.Kill(D, 0); } }
        public int MaxHealth { get => D.MaxHealth; set => D.MaxHealth = value; }
        public bool IsDead => !Exists() || D.Dead;
        public bool IsPersistent { get => D.Persistent; set => D.Persistent = value; }
        public bool IsVisible { get => D.Visible; set => D.Visible = value; }
        public bool IsInvincible { get => D.Invincible; set => D.Invincible = value; }
        public bool IsCollisionEnabled { get => D.Collision; set => D.Collision = value; }
        /// <summary>
        /// Always false in this stub, unlike the script hook, which asks the game whether the
        /// entity is drawn on screen.
        /// </summary>
        public bool IsOnScreen => false;
        public bool IsInWater => !StandIn.IsLand(D.Position.X, D.Position.Y);
        public Entity Killer => FromHandle(D.Killer);
        public Blip AttachedBlip => StandIn.GetBlip(D.Blip) != null ? new Blip(D.Blip) : null;

        public Vector3 ForwardVector
        {
            get
            {
                double r = D.Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(r), (float)System.Math.Cos(r), 0f);
            }
        }
        public Vector3 RightVector
        {
            get
            {
                Vector3 f = ForwardVector;
                return new Vector3(f.Y, -f.X, 0f);
            }
        }

        public Blip AddBlip() => new Blip(StandIn.AddBlip(D.Position, Handle));

        public bool HasBeenDamagedBy(Entity e) => e != null && D.LastDamager == e.Handle;
        /// <summary>
        /// Only the owner's handle is kept and the bone, position and rotation are ignored in this
        /// stub, unlike the script hook, which attaches the entity at that bone with those offsets.
        /// </summary>
        public void AttachTo(PedBone bone, Vector3 position = default, Vector3 rotation = default) => D.AttachedTo = bone?.Owner.Handle ?? 0;

        public bool Equals(Entity other) => !(other is null) && Handle == other.Handle;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public static implicit operator Native.InputArgument(Entity e) => new Native.InputArgument(e?.Handle ?? 0);
    }

    public sealed class Prop : Entity
    {
        public Prop(int handle) : base(handle) { }
    }
}
