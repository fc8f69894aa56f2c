/*
 * Simulates ground enemies whose shared state sits in the director's Mobs list as Vector4s, with
 * xyz for position and w for a numeric state, beside a private list of timers at the same indices.
 * Spawn appends to both lists. Tick walks them in step, scrolling mobs back by the bus speed,
 * running the state machine and writing changed entries back. Clear always empties the private
 * list but empties the shared one only on the server.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonDurak;

public class MobBrain
{
	private class Mob
	{
		public float timer;

		public float cooldown;

		public bool hit;

		public Vector3 wander;
	}

	/// <summary>
	/// Index i here must match index i in d.Mobs; Tick stops at the shorter of the two lists.
	/// </summary>
	private readonly List<Mob> mobs = new List<Mob>();

	public float Speed = 1.1f;

	public float RiseTime = 3.2f;

	public int Alive => mobs.Count;

	public void Clear(EpisodeDirector d)
	{
		mobs.Clear();
		if (d != null && d.IsServer)
		{
			d.Mobs.Clear();
		}
	}

	public void Spawn(EpisodeDirector d, Vector3 pos, bool rise = true)
	{
		// A w of 1 starts the rise countdown, while 2 skips straight to the active state.
		d.Mobs.Add(new Vector4(pos.x, pos.y, pos.z, rise ? 1 : 2));
		mobs.Add(new Mob
		{
			timer = (rise ? RiseTime : 0f),
			wander = new Vector3(Random.Range(-1.6f, -2.4f), -0.7f, Random.Range(-5f, 5f))
		});
	}

	public void Tick(EpisodeDirector d, float dt, float busSpeed)
	{
		List<PlayerController> targets = EpisodeDirector.AliveOutside();
		targets.RemoveAll((PlayerController x) => x.IsSalted);
		List<PlayerController> alive = EpisodeDirector.Alive();
		BusState bus = BusState.Instance;
		bool hornScare = bus != null && Time.time < bus.HornScareUntil;
		for (int i = 0; i < mobs.Count && i < d.Mobs.Count; i++)
		{
			Mob mob = mobs[i];
			Vector4 packed = d.Mobs[i];
			// A w of 0 marks a finished mob, such as one that has passed z −70.
			int state = Mathf.RoundToInt(packed.w);
			if (state == 0)
			{
				continue;
			}
			Vector3 pos = new Vector3(packed.x, packed.y, packed.z);
			// Scrolls every live mob back with the bus: at 10 units/s over 0.1 s, z moves by −1.
			pos.z -= busSpeed * dt;
			mob.timer -= dt;
			mob.cooldown -= dt;
			if (state == 1)
			{
				if (mob.timer <= 0f)
				{
					state = 2;
				}
			}
			else if (state == 3)
			{
				// The blow lands once per attack, when the 1.4 s timer drops under 0.85, on the
				// nearest unsalted outside player within 1.7.
				if (!mob.hit && mob.timer < 0.85f)
				{
					mob.hit = true;
					PlayerController victim = EpisodeDirector.Nearest(targets, pos, out var dist);
					if (victim != null && dist < 1.7f)
					{
						d.ServerHurt(victim, pos, 2f, "Ölülerden biri {0}'e saldırdı!");
					}
				}
				if (mob.timer <= 0f)
				{
					state = 2;
					mob.cooldown = 1.5f;
				}
			}
			else if (state == 4)
			{
				if (mob.timer <= 0f)
				{
					state = 2;
				}
			}
			else
			{
				bool crawler = MobView.IsCrawler(i);
				Vector3 head = pos + Vector3.up * (crawler ? 0.5f : 1.4f);
				bool lit = false;
				bool seen = false;
				foreach (PlayerController p in alive)
				{
					if (p != null)
					{
						if (!lit && EpisodeUtil.Lights(p, head, 18f, 13f))
						{
							lit = true;
						}
						if (!seen && EpisodeUtil.Sees(p, head, 38f, 28f))
						{
							seen = true;
						}
					}
				}
				if (!seen && EpisodeUtil.HighBeamHits(pos))
				{
					seen = true;
				}
				bool nearBus = Mathf.Abs(pos.x) < 13.4f && Mathf.Abs(pos.z) < 18.2f;
				PlayerController salted = EpisodeUtil.SaltedNear(pos, 3f);
				if (salted != null)
				{
					Vector3 away = pos - salted.transform.position;
					away.y = 0f;
					// Flees the salted player at 2.6 units per second, and falls back to
					// Vector3.back if both stand on the same spot.
					pos += ((away.sqrMagnitude > 0.001f) ? away.normalized : Vector3.back) * 2.6f * dt;
					state = (seen ? 7 : 2);
				}
				else if (hornScare && nearBus && mob.cooldown <= 0f)
				{
					state = 4;
					mob.timer = 1.6f;
					mob.cooldown = 3f;
				}
				else if (lit && mob.cooldown <= 0f)
				{
					state = 4;
					mob.timer = 1.6f;
					mob.cooldown = 4f;
				}
				else
				{
					PlayerController target = EpisodeDirector.Nearest(targets, pos, out var targetDist);
					Vector3 toTarget = ((target != null) ? target.transform.position : mob.wander) - pos;
					toTarget.y = 0f;
					// With Speed 1.1, a seen mob moves at 0.22. With a target within 5 it moves at
					// min(3.74, 4.6) = 3.74. Otherwise it moves at 2.31 as a walker or 2.75 as a
					// crawler, both under the 3.3 cap.
					float speed = ((!seen) ? ((target == null || !(targetDist < 5f)) ? Mathf.Min(Speed * (crawler ? 2.5f : 2.1f), 3.3f) : Mathf.Min(Speed * 3.4f, 4.6f)) : (Speed * 0.2f));
					if (target != null && targetDist < 1.2f && mob.cooldown <= 0f && !seen)
					{
						state = 3;
						mob.timer = 1.4f;
						mob.hit = false;
					}
					else if (toTarget.magnitude > 0.3f)
					{
						pos += toTarget.normalized * Mathf.Min(speed * dt, toTarget.magnitude);
						state = (seen ? 7 : ((target == null) ? 2 : 6));
					}
					else if (target == null)
					{
						state = (seen ? 7 : 5);
						// The chance per tick of dt·0.4 averages about 0.4 events a second.
						if (!seen && Random.value < dt * 0.4f)
						{
							d.EventRpc((int)d.CurrentType, 90, pos + new Vector3(0.5f, 1.4f, 0f), 0f);
						}
					}
					else if (seen)
					{
						state = 7;
					}
				}
			}
			// Keeps mobs out of the strip |x|<1.75, |z|<6.55 by snapping x to its edge; an x of
			// exactly 0 goes to −1.75.
			if (Mathf.Abs(pos.x) < 1.75f && Mathf.Abs(pos.z) < 6.55f)
			{
				pos.x = Mathf.Sign((pos.x == 0f) ? (-1f) : pos.x) * 1.75f;
			}
			pos.y = -0.7f;
			if (pos.z < -70f)
			{
				state = 0;
			}
			Vector4 updated = new Vector4(pos.x, pos.y, pos.z, state);
			if (updated != packed)
			{
				d.Mobs[i] = updated;
			}
		}
	}

	public float NearestTo(EpisodeDirector d, Vector3 pos)
	{
		// Returns 999 when no mob has a w of at least 0.5.
		float best = 999f;
		for (int i = 0; i < d.Mobs.Count; i++)
		{
			Vector4 packed = d.Mobs[i];
			if (!(packed.w < 0.5f))
			{
				float distance = Vector3.Distance(new Vector3(packed.x, packed.y, packed.z), pos);
				if (distance < best)
				{
					best = distance;
				}
			}
		}
		return best;
	}
}
