/*
 * Holds the animation sequence number a character uses for each action, kept in public int fields.
 * Values can be read or written by string key through GetAnimation and ReadData, which both go
 * through ReadWrite and a shared static key table. SetAsMonsterDefaults overwrites some of the
 * fields with a fixed layout.
 */
using System.Collections.Generic;

namespace CrusadersGame.Defs
{
  public class AnimationSequencesDef
  {
    public int Idle;

    public int Walk;

    public int Charge;

    public int Attack;

    public int AttackB;

    public int Ultimate;

    public int GetHit;

    public int KOed;

    public int Run;

    public int Shoot;

    public int UltimateShoot;

    /// <summary>
    /// Maps each accepted key to a switch case in ReadWrite. It is built on first use and shared by
    /// all instances. Its numbers are case labels, not sequence numbers, and lookups use the
    /// default case-sensitive string comparer.
    /// </summary>
    private static Dictionary<string, int> sequenceIndexByKey;

    public AnimationSequencesDef(
      int idle = 0,
      int walk = 1,
      int charge = 2,
      int attack = 3,
      int ultimate = 4,
      int gethit = 5,
      int koed = 6,
      int run = 7,
      int attackB = 3)
    {
      this.Idle = idle;
      this.Walk = walk;
      this.Charge = charge;
      this.Attack = attack;
      this.AttackB = attackB;
      this.Ultimate = ultimate;
      this.GetHit = gethit;
      this.KOed = koed;
      this.Run = run;
      // Shoot and UltimateShoot start as copies of the attack and ultimate values; later changes
      // to Attack or Ultimate do not carry over to them.
      this.Shoot = this.Attack;
      this.UltimateShoot = this.Ultimate;
    }

    /// <summary>
    /// Reads or writes one field chosen by key. When write is null it returns the current value;
    /// otherwise it stores write and returns it. A null or unknown key returns -1 and changes
    /// nothing. Example: key "attack_b" with write 9 sets AttackB to 9 and returns 9.
    /// </summary>
    private int ReadWrite(string key, int? write)
    {
      if (key != null)
      {
        int sequenceIndex;
        if (AnimationSequencesDef.sequenceIndexByKey == null)
        {
          AnimationSequencesDef.sequenceIndexByKey = new Dictionary<string, int>(11)
          {
            {
              "idle",
              0
            },
            {
              "walk",
              1
            },
            {
              "charge",
              2
            },
            {
              "attack",
              3
            },
            {
              "attack_b",
              4
            },
            {
              "ultimate",
              5
            },
            {
              "gethit",
              6
            },
            {
              "koed",
              7
            },
            {
              "run",
              8
            },
            {
              "shoot",
              9
            },
            {
              "ultimate_shoot",
              10
            }
          };
        }
        if (AnimationSequencesDef.sequenceIndexByKey.TryGetValue(key, out sequenceIndex))
        {
          switch (sequenceIndex)
          {
            case 0:
              return this.Idle = write ?? this.Idle;
            case 1:
              return this.Walk = write ?? this.Walk;
            case 2:
              return this.Charge = write ?? this.Charge;
            case 3:
              return this.Attack = write ?? this.Attack;
            case 4:
              return this.AttackB = write ?? this.AttackB;
            case 5:
              return this.Ultimate = write ?? this.Ultimate;
            case 6:
              return this.GetHit = write ?? this.GetHit;
            case 7:
              return this.KOed = write ?? this.KOed;
            case 8:
              return this.Run = write ?? this.Run;
            case 9:
              return this.Shoot = write ?? this.Shoot;
            case 10:
              return this.UltimateShoot = write ?? this.UltimateShoot;
          }
        }
      }
      return -1;
    }

    public int GetAnimation(string key)
    {
      return this.ReadWrite(key, new int?());
    }

    private void SetAnimation(string key, int value)
    {
      this.ReadWrite(key, new int?(value));
    }

    public void ReadData(Dictionary<string, int> frames)
    {
      // Keys not in the table are still passed on, but they leave every field unchanged.
      foreach (KeyValuePair<string, int> frame in frames)
        this.SetAnimation(frame.Key, frame.Value);
    }

    /// <summary>
    /// Shoot, AttackB and UltimateShoot are not touched here and keep their earlier values.
    /// </summary>
    public void SetAsMonsterDefaults()
    {
      this.Idle = 0;
      this.Walk = 1;
      this.Charge = 0;
      this.Attack = 2;
      this.Ultimate = 2;
      this.GetHit = 3;
      this.KOed = 4;
      this.Run = 1;
    }
  }
}
