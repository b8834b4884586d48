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
        public Vector3 Rotation { get => new Vector3(0f, 0f, D.Heading); set => D.Heading = value.Z; }
        public float Heading { get => D.Heading; set => D.Heading = value; }
        public Vector3 Velocity { get => D.Velocity; set => D.Velocity = value; }
        public float Speed { get => D.Speed; set => D.Speed = value; }
        public int Health { get => D.Health; set { D.Health = value; if (value <= 0 && D.Kind == EntityKind.Ped) StandIn.Kill(D, 0); } }
        public int MaxHealth { get => D.MaxHealth; set => D.MaxHealth = value; }
        public bool IsDead => !Exists() || D.Dead;
        public bool IsAlive => !IsDead;
        public bool IsPersistent { get => D.Persistent; set => D.Persistent = value; }
        public bool IsVisible { get => D.Visible; set => D.Visible = value; }
        public bool IsInvincible { get => D.Invincible; set => D.Invincible = value; }
        public bool IsPositionFrozen { get => D.Frozen; set => D.Frozen = value; }
        public bool IsCollisionEnabled { get => D.Collision; set => D.Collision = value; }
        public bool IsOnFire => D.OnFire;
        public bool IsOnScreen => false;
        public bool IsInWater => !StandIn.IsLand(D.Position.X, D.Position.Y);
        public bool IsInAir => false;
        public bool IsUpsideDown => false;
        public int Opacity { get => D.Alpha; set => D.Alpha = value; }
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
        public Vector3 UpVector => Vector3.WorldUp;

        public Vector3 GetOffsetPosition(Vector3 offset)
            => Position + RightVector * offset.X + ForwardVector * offset.Y + new Vector3(0f, 0f, offset.Z);
        public Vector3 GetPositionOffset(Vector3 worldCoords)
        {
            Vector3 d = worldCoords - Position;
            return new Vector3(Vector3.Dot(d, RightVector), Vector3.Dot(d, ForwardVector), d.Z);
        }

        public Blip AddBlip() => new Blip(StandIn.AddBlip(D.Position, Handle));

        public bool HasBeenDamagedBy(Entity e) => e != null && D.LastDamager == e.Handle;
        public void ClearLastWeaponDamage() => D.LastDamager = 0;
        public bool IsTouching(Entity e) => e != null && DistanceTo(e) < 1.5f;
        public float DistanceTo(Entity e) => Position.DistanceTo(e.Position);
        public bool IsInRange(Vector3 p, float range) => Position.DistanceTo(p) <= range;
        public bool IsNearEntity(Entity e, Vector3 bounds)
            => System.Math.Abs(Position.X - e.Position.X) <= bounds.X && System.Math.Abs(Position.Y - e.Position.Y) <= bounds.Y
               && System.Math.Abs(Position.Z - e.Position.Z) <= bounds.Z;
        public void Kill() => StandIn.Kill(D, 0);
        public void ApplyForce(Vector3 direction) { }
        public void ApplyForce(Vector3 direction, Vector3 rotation) { }
        public void ResetAlpha() => D.Alpha = 255;
        public void Detach() => D.AttachedTo = 0;
        public bool IsAttached() => D.AttachedTo != 0;
        public bool IsAttachedTo(Entity e) => e != null && D.AttachedTo == e.Handle;
        public void AttachTo(PedBone bone, Vector3 position = default, Vector3 rotation = default) => D.AttachedTo = bone?.Owner.Handle ?? 0;
        public void AttachTo(Entity e, Vector3 position = default, Vector3 rotation = default) => D.AttachedTo = e?.Handle ?? 0;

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
