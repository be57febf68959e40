/*
 * Follows a combat log file as it grows and turns each new line into damage, avoidance, healing,
 * power, defeat, dispel or interrupt events. ParseLog builds the shared regexes once through Init
 * and hands Parse to Utils.InitThread. Parse skips the file's existing contents and then polls for
 * appended lines until IO.fileName changes. ParseLine tries the regexes in a fixed order and
 * passes matches to parseDmg or parseBuff. These decide whether the local player, one of the
 * player's pets or another name is involved, record the event into mob and restore statistics
 * while holding CombatAnalysis.dataLock, and send a matching network message after the lock is
 * released.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace WindowsFormsApplication1
{
	/// <summary>
	/// All members are static, so the regexes and marker strings built by Init are shared by the
	/// parse thread and every caller.
	/// </summary>
	class Parser
	{
		/// <summary>
		/// Builds the regexes and marker strings from Strings, which resolve under the current
		/// thread's UI culture; that is why ParseLog sets the culture first. The guard tests only
		/// dmgRegex, so once it is assigned later calls return at once. A throw after that point is
		/// shown in a message box and is not retried.
		/// </summary>
		private static void Init()
		{
			if (dmgRegex != null)
				return;
			try
			{
				if (CombatAnalysis.printDebugMsgs)
				{
					Console.Out.WriteLine("Strings Culture is " + Strings.Culture.DisplayName);
					Console.Out.WriteLine("Current Culture is " + CultureInfo.CurrentUICulture.DisplayName);
					Console.Out.WriteLine("  sample: " + Strings.Common);
				}
				// RegexOptions.Compiled pays a one-time construction cost for faster matching,
				// since every log line may be tested against several of these patterns.
				dmgRegex = new Regex(Strings.RegexDmg, RegexOptions.Compiled);
				buffRegex = new Regex(Strings.RegexBuff, RegexOptions.Compiled);
				avoidRegex = new Regex(Strings.RegexAvoid, RegexOptions.Compiled);
				reflectRegex = new Regex(Strings.RegexReflect, RegexOptions.Compiled);
				defeatRegex = new Regex(Strings.RegexDefeat, RegexOptions.Compiled);
				dispellRegex = new Regex(Strings.RegexDispell, RegexOptions.Compiled);
				interruptRegex = new Regex(Strings.RegexInterrupt, RegexOptions.Compiled);
				// parseBuff compares source and skill names against these three strings to
				// classify restores that have no real caster.
				unspecifiedName = Strings.UnspecifiedAttacker;
				healProc = Strings.IncreasedMorale;
				powerProc = Strings.IncreasedPower;
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// The culture must be set before Init so that Strings yields the patterns for
		/// CombatAnalysis.appCulture rather than the system culture.
		/// </summary>
		public static void ParseLog()
		{
			Thread.CurrentThread.CurrentUICulture = CombatAnalysis.appCulture;
			Init();
			Utils.InitThread(Parse);
		}

		/// <summary>
		/// The outer loop ends only when IO.fileName no longer equals the name captured at the
		/// start, so another thread changing IO.fileName is what stops this reader and closes the
		/// stream.
		/// </summary>
		private static void Parse()
		{
			String curFile = IO.fileName;

			// Any combat still open is ended before following the file.
			if (Data.encounterIndex != 0)
			{
				CombatAnalysis.EndCombat();
			}

			// Substring skips combatTabName plus one separator character and takes the next 10
			// characters. For a combatTabName of length 6 that is characters 7 to 16 of the file
			// name, and a shorter name makes Substring throw. Passing false marks that no new data
			// has been read yet.
			CombatAnalysis.instance.SetParseStatus(IO.fileName.Substring(CombatAnalysis.combatTabName.Length + 1, 10), false);
			// FileShare.ReadWrite lets the file be opened while another process still holds it
			// open for writing.
			StreamReader sr = new StreamReader(new FileStream(IO.lotroDirectory + "\\" + IO.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

			String line;
			// jump to end of File
			while ((line  = sr.ReadLine()) != null)
			{

			}
			// newData stays false until the first appended line arrives, so SetParseStatus(...,
			// true) runs once for that line rather than once per line.
			IO.newData = false;
			// After ReadLine returns null at the end of the file, the same reader is tried again
			// after a 100 ms sleep, which picks up any lines appended in the meantime.
			while (IO.fileName.Equals(curFile))
			{
				line = sr.ReadLine();
				while (line != null)
				{
					if (!IO.newData)
					{
						IO.newData = true;
						CombatAnalysis.instance.SetParseStatus(IO.fileName.Substring(CombatAnalysis.combatTabName.Length + 1, 10), true);
					}
					ParseLine(line);
					line = sr.ReadLine();
				}
				// WriteInfo runs after every poll, including polls that read nothing.
				IO.WriteInfo();
				Thread.Sleep(100);
			}
			sr.Close();
		}

		/// <summary>
		/// All seven stay null until Init succeeds.
		/// </summary>
		public static Regex dmgRegex = null;
		public static Regex buffRegex = null;
		public static Regex avoidRegex = null;
		public static Regex reflectRegex = null;
		public static Regex defeatRegex = null;
		public static Regex dispellRegex = null;
		public static Regex interruptRegex = null;

		public static string unspecifiedName;
		public static string healProc;
		public static string powerProc;

		/// <summary>
		/// Regexes are tried in the order damage, buff, avoid, reflect, defeat, dispel, interrupt,
		/// and only the first match is acted on. A line that fits several patterns is therefore
		/// handled as the earliest of them.
		/// </summary>
		private static void ParseLine(String line)
		{
			// Blank lines are dropped before any regex work.
			if (line == String.Empty)
				return;
			try
			{
				Match match = dmgRegex.Match(line);
				if (match.Success)
				{
					String damager = match.Groups["damager"].Value.Trim();
					Data.AvoidanceType partialAvoidance = Data.StringToAvoidance(match.Groups["avoid"].Value);
					Data.CriticalType critical = Data.StringToCritical(match.Groups["crit"].Value);
					String skillName = Utils.RemoveColons(match.Groups["skill"].Value);
					String damaged = match.Groups["target"].Value.Trim();

					// A damage line without an amount still reaches parseDmg with amount 0,
					// dmgType Other and combatType None. hasAmount is what lets parseDmg decide
					// whether the hit can start combat.
					bool hasAmount = match.Groups["amount"].Success;
					int amount = 0;
					Data.DmgType dmgType = Data.DmgType.Other;
					Data.CombatType combatType = Data.CombatType.None;
					if (hasAmount)
					{
						// Thousands separators are removed before conversion, so "1,234" becomes
						// 1234. Non-numeric text throws FormatException, which the catch below
						// treats as an unparsable line.
						amount = Convert.ToInt32(match.Groups["amount"].Value.Replace(",", ""));
						dmgType = Data.StringToDmgType(match.Groups["dmgtype"].Value);
						combatType = Data.StringToCombatType(match.Groups["combattype"].Value);
					}
					parseDmg(damager, partialAvoidance, critical, skillName, damaged, hasAmount, amount, dmgType, combatType);
				}
				else
				{
					match = buffRegex.Match(line);
					if (match.Success)
					{
						String buffer = match.Groups["buffer"].Value.Trim();
						Data.CriticalType critical = Data.StringToCritical(match.Groups["crit"].Value);
						String skillName = Utils.RemoveColons(match.Groups["skill"].Value);
						String buffed = match.Groups["target"].Value.Trim();
						// parseBuff returns at once when hasAmount is false, so buff lines without
						// an amount have no effect.
						bool hasAmount = match.Groups["amount"].Success;
						int amount = 0;
						Data.CombatType combatType = Data.CombatType.None;
						if (hasAmount)
						{
							amount = Convert.ToInt32(match.Groups["amount"].Value.Replace(",", ""));
							combatType = Data.StringToCombatType(match.Groups["combattype"].Value);
						}
						parseBuff(buffer, critical, skillName, buffed, hasAmount, amount, combatType);
					}
					else
					{
						match = avoidRegex.Match(line);
						if (match.Success)
						{
							String attacker = match.Groups["attacker"].Value.Trim();
							String skillName = Utils.RemoveColons(match.Groups["skill"].Value);
							String target = match.Groups["target"].Value.Trim();
							// A line with no avoid group is counted as a Miss.
							Data.AvoidanceType avoid = match.Groups["avoid"].Success ? 
								Data.StringToAvoidance(match.Groups["avoid"].Value) : Data.AvoidanceType.Miss;

							// Only avoidances involving the local player or one of the player's
							// pets are recorded, always with amount 0. A pet's avoided attack is
							// credited to the player's name, with the pet passed as petName. Any
							// other pairing is ignored.
							if (attacker.Equals(Players.player.name))
							{
								lock (CombatAnalysis.dataLock)
									DmgToMob(attacker, target, Data.DmgType.Other, avoid, Data.CriticalType.None, 0, skillName, null);
								Networking.Send(NetworkMessages.Type.Dmg, new NetworkMessages.DmgMessage(target, null, Data.DmgType.Other, 
									skillName, 0, avoid, Data.CriticalType.None));
							}
							else if (target.Equals(Players.player.name))
							{
								Data.DmgSource dmgSource = Data.StringToDmgSource(skillName);
								lock (CombatAnalysis.dataLock)
									TakenFromMob(target, attacker, avoid, Data.CriticalType.None, 0, Data.DmgType.Other, dmgSource, skillName);
								Networking.Send(NetworkMessages.Type.Taken, new NetworkMessages.TakenMessage(attacker, Data.DmgType.Other, 
									dmgSource, 0, avoid, Data.CriticalType.None));
							}
							else if (Players.player.petNamesToIds.ContainsKey(attacker))
							{
								lock (CombatAnalysis.dataLock)
									DmgToMob(Players.player.name, target, Data.DmgType.Other, avoid, Data.CriticalType.None, 0, skillName, attacker);
								Networking.Send(NetworkMessages.Type.Dmg, new NetworkMessages.DmgMessage(target, attacker, Data.DmgType.Other,
									skillName, 0, avoid, Data.CriticalType.None));
							}
						}
						else
						{
							match = reflectRegex.Match(line);
							if (match.Success)
							{
								// A dmgtype group marks reflected damage, and its absence marks a
								// reflected heal. Both paths use the skill name "Reflect", which
								// parseBuff checks when classifying the source.
								if (match.Groups["dmgtype"].Success)
								{
									String damager = match.Groups["reflecter"].Value.Trim();

									Data.AvoidanceType partialAvoidance = Data.AvoidanceType.None;
									Data.CriticalType critical = Data.CriticalType.None;
									String skillName = "Reflect";
									String damaged = match.Groups["target"].Value.Trim();

									bool hasAmount = true;
									int amount = Convert.ToInt32(match.Groups["amount"].Value.Replace(",", ""));
									Data.DmgType dmgType = Data.StringToDmgType(match.Groups["dmgtype"].Value);
									// Morale is used because parseDmg discards Power events
									// outright.
									Data.CombatType combatType = Data.CombatType.Morale;
									parseDmg(damager, partialAvoidance, critical, skillName, damaged, hasAmount, amount, dmgType, combatType);
								}
								else
								{
									// heal
									String buffer = match.Groups["reflecter"].Value;
									Data.CriticalType critical = Data.CriticalType.None;
									String skillName = "Reflect";
									String buffed = match.Groups["target"].Value;

									bool hasAmount = true;
									int amount = Convert.ToInt32(match.Groups["amount"].Value.Replace(",", ""));
									Data.CombatType combatType = Data.CombatType.Morale;
									parseBuff(buffer, critical, skillName, buffed, hasAmount, amount, combatType);
								}
							}
							else
							{
								match = defeatRegex.Match(line);
								if (match.Success)
								{
									// Died is called only for a mob already in Data.mobs. A
									// ClearMob worker is started for the name in either case, and
									// it is started while dataLock is held.
									String mobName = match.Groups["mob"].Value.Trim();
									lock (CombatAnalysis.dataLock)
									{
										if (Data.mobs.ContainsKey(mobName))
											Data.mobs[mobName].Died();
										Data.ClearMob obj = new Data.ClearMob(mobName);
										Thread thread = new Thread(obj.Clear);
										// A background thread does not keep the process alive on
										// exit.
										thread.IsBackground = true;
										thread.Start();
									}
									if (CombatAnalysis.printDebugMsgs)
										Console.Out.WriteLine("Mob " + mobName + " died.");
								}
								else
								{
									match = dispellRegex.Match(line);
									if (match.Success)
									{
										String corruption = Utils.RemoveColons(match.Groups["corruption"].Value);
										String dispelled = match.Groups["name"].Value.Trim();
										// Dispels are always credited to the local player.
										lock (CombatAnalysis.dataLock)
											DispellToMob(Players.player.name, dispelled);
										Networking.Send(NetworkMessages.Type.Dispell, new NetworkMessages.DispellMessage(dispelled));
									}
									else
									{
										match = interruptRegex.Match(line);
										if (match.Success)
										{
											String target = match.Groups["target"].Value.Trim();
											String interrupter = match.Groups["interrupter"].Value.Trim();
											// Only interrupts by the local player are recorded.
											// The message reuses DispellMessage carrying just the
											// target, and the Interrupt type is what tells the two
											// apart.
											if (interrupter == Players.player.name)
											{
												lock (CombatAnalysis.dataLock)
													InterruptToMob(Players.player.name, target);
												Networking.Send(NetworkMessages.Type.Interrupt, new NetworkMessages.DispellMessage(target));
											}
										}
										else
										{
											if (CombatAnalysis.printDebugMsgs)
												Console.Out.WriteLine("Unable to parse line: " + line);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Only these three exception types count as an unparsable line and are logged.
				// Anything else is rethrown with its original stack trace and leaves ParseLine.
				if (e is ArgumentOutOfRangeException || e is IndexOutOfRangeException || e is FormatException)
				{
					if (CombatAnalysis.printDebugMsgs)
						Console.Out.WriteLine("Unable to parse line: " + line);
				}
				else
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Routes a damage event by who is involved: the local player as damager, the local player
		/// as target, or a pet of the player as damager. Power events are dropped first. A hit with
		/// an amount while no encounter is current begins combat and starts CheckCombatEnd on a
		/// background thread, all while dataLock is held.
		/// </summary>
		private static void parseDmg(string damager, Data.AvoidanceType partialAvoidance, Data.CriticalType critical, string skillName, string damaged, 
			bool hasAmount, int amount, Data.DmgType dmgType, Data.CombatType combatType)
		{
			if (combatType == Data.CombatType.Power)
			{
				return;
			}
			if (damager.Equals(Players.player.name))
			{
				if (damaged.Equals(damager))
				{
					// Pointless self-buff. Don't track
					return;
				}
				lock (CombatAnalysis.dataLock)
				{
					// A line without an amount does not begin combat, but it is still recorded
					// below.
					if (hasAmount && !Data.encounter.current)
					{
						if (CombatAnalysis.printDebugMsgs)
							Console.Out.WriteLine("Combat initiated via threat/dmg");
						Players.player.inCombat = true;
						CombatAnalysis.BeginCombat();
						Thread thread = new Thread(CombatAnalysis.CheckCombatEnd);
						thread.IsBackground = true;
						thread.Start();
					}
					DmgToMob(damager, damaged, dmgType, partialAvoidance, critical, amount, skillName, null);
					Data.NewDmg(damaged, amount);
				}
				// encounter.current is read again after the lock is released, so a message goes
				// out only when an encounter is running at that moment.
				if (Data.encounter.current)
					Networking.Send(NetworkMessages.Type.Dmg, new NetworkMessages.DmgMessage(damaged, null, dmgType, skillName, amount, partialAvoidance, critical));
			}
			else if (damaged.Equals(Players.player.name))
			{
				Data.DmgSource dmgSource = Data.StringToDmgSource(skillName);
				lock (CombatAnalysis.dataLock)
				{
					TakenFromMob(damaged, damager, partialAvoidance, critical, amount, dmgType, dmgSource, skillName);
					Data.NewTaken(damager, amount);
				}
				if (Data.encounter.current)
					Networking.Send(NetworkMessages.Type.Taken, new NetworkMessages.TakenMessage(damager, dmgType, dmgSource, amount, partialAvoidance, critical));
			}
			else
			{
				// Neither side is the local player here. A known pet as damager is accepted,
				// damage taken by a known pet is ignored, and otherwise the mob list is used to
				// guess a pet.
				bool validPet = false;
				string petName = null;
				if (Players.player.petNamesToIds.ContainsKey(damager))
				{
					petName = damager;
					validPet = true;
				}
				else if (Players.player.petNamesToIds.ContainsKey(damaged))
				{
					return;
				}
				else
				{
					// Check if this is a reflect (from pet to mob) then send a p2p add pet msg
					lock (CombatAnalysis.dataLock)
					{
						// Mobs are scanned in order. If damaged matches a mob, damager becomes the
						// pet, is marked valid, and the scan stops. If damager matches a mob,
						// damaged is kept as a candidate, but validPet stays false and the scan
						// continues. Example: with mobs [Wolf], the line "Wolf hits Tom" registers
						// Tom as a pet and sends its id, yet this hit is not recorded because
						// validPet is false.
						for (int currentMobIndex = 0; currentMobIndex < Data.orderedMobs.Count; currentMobIndex++)
						{
							if (Data.orderedMobs[currentMobIndex].name.Equals(damaged))
							{
								petName = damager;
								validPet = true;
								break;
							}
							if (Data.orderedMobs[currentMobIndex].name.Equals(damager))
								petName = damaged;
						}
					}
					// found a mob/pet combo
					if (petName != null)
					{
						// The byte id returned by AddUserPet is broadcast together with the pet
						// name.
						byte id = Players.instance.AddUserPet(petName, true);
						Networking.Send(NetworkMessages.Type.PetName, new NetworkMessages.StringIdMessage(petName, id));
					}
				}

				if (!validPet)
				{
					if (CombatAnalysis.printDebugMsgs)
						Console.Out.WriteLine("Unable to validate possible pet.");
				}
				else
				{
					lock (CombatAnalysis.dataLock)
					{
						if (hasAmount && !Data.encounter.current)
						{
							if (CombatAnalysis.printDebugMsgs)
								Console.Out.WriteLine("Combat initiated via pet dmg");
							Players.player.inCombat = true;
							CombatAnalysis.BeginCombat();
							Thread thread = new Thread(CombatAnalysis.CheckCombatEnd);
							thread.IsBackground = true;
							thread.Start();
						}
						// Pet damage is credited to the local player's name, with the pet as
						// petName.
						DmgToMob(Players.player.name, damaged, dmgType, partialAvoidance, critical, amount, skillName, petName);
					}
					if (Data.encounter.current)
						Networking.Send(NetworkMessages.Type.Dmg, new NetworkMessages.DmgMessage(damaged, petName, dmgType, skillName, amount, partialAvoidance, critical));
				}
			}
		}

		/// <summary>
		/// Classifies a heal or power gain by checking, in order: target is the local player,
		/// source is the local player, target is a pet, source is a pet. Lines without an amount
		/// and combat types other than Morale or Power change nothing. HealToPlayer and
		/// PowerToPlayer then drop every event while no encounter is current.
		/// </summary>
		public static void parseBuff(string buffer, Data.CriticalType critical, string skillName, string buffed, 
			bool hasAmount, int amount, Data.CombatType combatType)
		{
			if (!hasAmount)
			{
				return;
			}
			if (buffed.Equals(Players.player.name))
			{
				bool isSelfBuff = false;
				bool isPetBuff = false;
				bool isUnknownBuff = false;
				string playerName = null;
				// The source is resolved in this order: self, own pet, unspecified attacker or
				// reflect or heal proc, a player known to GetPlayerName, and anyone else. Only the
				// first three cases send a network message; the last two are recorded locally.
				if (combatType == Data.CombatType.Morale)
				{
					lock (CombatAnalysis.dataLock)
					{
						if (Players.player.name.Equals(buffer))
						{
							isSelfBuff = true;
							HealToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if (Players.player.petNamesToIds.ContainsKey(buffer))
						{
							isPetBuff = true;
							// A pet healing the player is credited to the player, with the pet as
							// petName.
							HealToPlayer(buffed, buffed, critical, amount, skillName, buffer);
						}
						else if (buffer.Equals(unspecifiedName) || skillName.Equals("Reflect") || skillName.Equals(healProc))
						{
							isUnknownBuff = true;
							HealToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if ((playerName = Players.instance.GetPlayerName(buffer)) != null)
						{
							// A buffer that GetPlayerName resolves is credited to the returned
							// name, with the buffer itself passed as petName.
							HealToPlayer(playerName, buffed, critical, amount, skillName, buffer);
						}
						else
						{
							HealToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						// NewHeal receives the raw buffer name for every source case, including
						// the ones that send nothing.
						Data.NewHeal(buffer, amount);
					}
					if (Data.encounter.current)
					{
						if (isSelfBuff)
							Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffed, null, skillName, amount, critical, false));
						else if (isUnknownBuff)
							Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffer, null, skillName, amount, critical, true));
						else if (isPetBuff)
							Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
					}
				}
				else if (combatType == Data.CombatType.Power)
				{
					// The power branch matches the morale branch, except that "Reflect" is not
					// treated as an unknown source here and the proc check uses powerProc.
					lock (CombatAnalysis.dataLock)
					{
						if (Players.player.name.Equals(buffer))
						{
							isSelfBuff = true;
							PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if (Players.player.petNamesToIds.ContainsKey(buffer))
						{
							isPetBuff = true;
							PowerToPlayer(buffed, buffed, critical, amount, skillName, buffer);
						}
						else if (buffer.Equals(unspecifiedName) || skillName.Equals(powerProc))
						{
							isUnknownBuff = true;
							PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if ((playerName = Players.instance.GetPlayerName(buffer)) != null)
						{
							PowerToPlayer(playerName, buffed, critical, amount, skillName, buffer);
						}
						else
						{
							PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						Data.NewPower(buffer, amount);
					}
					if (Data.encounter.current)
					{
						if (isSelfBuff)
							Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffed, null, skillName, amount, critical, false));
						else if (isUnknownBuff)
							Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffer, null, skillName, amount, critical, true));
						else if (isPetBuff)
							Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
					}
				}
				return;
			}
			else if (buffer.Equals(Players.player.name))
			{
				// The local player restoring someone else is recorded and sent with the target
				// named in the message. Other combat types do nothing, and the method returns
				// either way.
				if (combatType == Data.CombatType.Morale)
				{
					lock (CombatAnalysis.dataLock)
						HealToPlayer(buffer, buffed, critical, amount, skillName, null);
					if (Data.encounter.current)
						Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffed, null, skillName, amount, critical, false));
				}
				else if (combatType == Data.CombatType.Power)
				{
					lock (CombatAnalysis.dataLock)
						PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
					if (Data.encounter.current)
						Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffed, null, skillName, amount, critical, false));
				}
				return;
			}
			else if (buffer.Equals(buffed) && !Players.player.petNamesToIds.ContainsKey(buffed))
			{
				// This is reached when a name restores itself, is not the local player, and is not
				// already in petNamesToIds; that name is registered as a pet and broadcast.
				byte id = Players.instance.AddUserPet(buffed, true);
				Networking.Send(NetworkMessages.Type.PetName, new NetworkMessages.StringIdMessage(buffed, id));
			}

			// For a pet target, the pet checks and the unknown-source checks come before player
			// lookup, and the proc names are not checked. The unknown-source message passes the
			// pet as its second argument.
			if (Players.player.petNamesToIds.ContainsKey(buffed))
			{
				bool isPetBuff = false;
				bool isUnknownBuff = false;
				string playerName = null;
				if (combatType == Data.CombatType.Morale)
				{
					lock (CombatAnalysis.dataLock)
					{
						if (Players.player.petNamesToIds.ContainsKey(buffer))
						{
							isPetBuff = true;
							HealToPlayer(Players.player.name, buffed, critical, amount, skillName, buffer);
						}
						else if (buffer.Equals(unspecifiedName) || skillName.Equals("Reflect"))
						{
							isUnknownBuff = true;
							HealToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if ((playerName = Players.instance.GetPlayerName(buffer)) != null)
						{
							HealToPlayer(playerName, buffed, critical, amount, skillName, buffer);
						}
						else
						{
							HealToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
					}

					// Only pet and unknown sources are sent; player-resolved and other sources
					// stay local.
					if (Data.encounter.current)
					{
						if (isPetBuff)
							Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
						else if (isUnknownBuff)
							Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffer, buffed, skillName, amount, critical, true));
					}
				}
				else if (combatType == Data.CombatType.Power)
				{
					lock (CombatAnalysis.dataLock)
					{
						if (Players.player.petNamesToIds.ContainsKey(buffer))
						{
							isPetBuff = true;
							PowerToPlayer(Players.player.name, buffed, critical, amount, skillName, buffer);
						}
						else if (buffer.Equals(unspecifiedName) || skillName.Equals("Reflect"))
						{
							isUnknownBuff = true;
							PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
						else if ((playerName = Players.instance.GetPlayerName(buffer)) != null)
						{
							PowerToPlayer(playerName, buffed, critical, amount, skillName, buffer);
						}
						else
						{
							PowerToPlayer(buffer, buffed, critical, amount, skillName, null);
						}
					}

					if (Data.encounter.current)
					{
						if (isPetBuff)
							Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
						else if (isUnknownBuff)
							Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffer, buffed, skillName, amount, critical, true));
					}
				}
			}
			else if (Players.player.petNamesToIds.ContainsKey(buffer))
			{
				// A pet restoring someone who is neither the player nor a pet is credited to the
				// local player, with the pet as petName.
				if (combatType == Data.CombatType.Morale)
				{
					lock (CombatAnalysis.dataLock)
						HealToPlayer(Players.player.name, buffed, critical, amount, skillName, buffer);
					if (Data.encounter.current)
						Networking.Send(NetworkMessages.Type.Heal, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
				}
				else if (combatType == Data.CombatType.Power)
				{
					lock (CombatAnalysis.dataLock)
						PowerToPlayer(Players.player.name, buffed, critical, amount, skillName, buffer);
					if (Data.encounter.current)
						Networking.Send(NetworkMessages.Type.Power, new NetworkMessages.RestoreMessage(buffed, buffer, skillName, amount, critical, false));
				}
			}
		}

		/// <summary>
		/// Returns the mob for name while it is current. Otherwise it creates a new Mob, and a
		/// stale entry is replaced in the dictionary but kept in orderedMobs, so a name fought
		/// again appears twice in the ordered list. Creating a mob sets encounter.updated and
		/// IO.newMob. Every caller here holds dataLock.
		/// </summary>
		private static Data.Mob GetMob(String name)
		{
			if (Data.mobs.ContainsKey(name) && Data.mobs[name].current)
				return Data.mobs[name];
			Data.Mob newMob = new Data.Mob(name);
			if (Data.mobs.ContainsKey(name))
			{
				Data.mobs[name] = newMob;
				Data.orderedMobs.Add(newMob);
			}
			else
			{
				Data.mobs.Add(name, newMob);
				Data.orderedMobs.Add(newMob);
			}
			Data.encounter.updated = true;
			IO.newMob = true;
			return newMob;
		}

		/// <summary>
		/// The mob is updated even when no encounter is current, but encounter and totals are
		/// updated only while one is. A single DateTime.Now timestamps all three records.
		/// </summary>
		public static void DmgToMob(string playerName, string name, Data.DmgType dmgType, Data.AvoidanceType avoidType, Data.CriticalType critType, int dmg, string skillName, string petName)
		{
			Data.Mob mob = GetMob(name);
			DateTime now = DateTime.Now;
			mob.UpdateDmg(now, Data.encounter, playerName, petName, skillName, dmgType, dmg, avoidType, critType);
			if (Data.encounter.current)
			{
				Data.encounter.UpdateDmg(now, playerName, petName, skillName, dmgType, dmg, avoidType, critType);
				Data.totals.UpdateDmg(now, playerName, petName, skillName, dmgType, dmg, avoidType, critType);
			}
		}

		/// <summary>
		/// Follows the same rule as DmgToMob for taken damage: the mob is always updated, while
		/// encounter and totals are updated only while an encounter is current.
		/// </summary>
		public static void TakenFromMob(string playerName, string name, Data.AvoidanceType avoidType, Data.CriticalType critType, int dmg,
			Data.DmgType dmgType, Data.DmgSource dmgSource, String skillName)
		{
			Data.Mob mob = GetMob(name);
			DateTime now = DateTime.Now;
			mob.UpdateTaken(now, Data.encounter, playerName, skillName, dmgType, dmgSource, dmg, avoidType, critType);
			if (Data.encounter.current)
			{
				Data.encounter.UpdateTaken(now, playerName, skillName, dmgType, dmgSource, dmg, avoidType, critType);
				Data.totals.UpdateTaken(now, playerName, skillName, dmgType, dmgSource, dmg, avoidType, critType);
			}
		}

		/// <summary>
		/// Unlike DmgToMob, this updates encounter and totals without checking encounter.current.
		/// </summary>
		public static void DispellToMob(string playerName, string name)
		{
			Data.Mob mob = GetMob(name);
			mob.RemovedCorruption(playerName);
			Data.encounter.RemovedCorruption(playerName);
			Data.totals.RemovedCorruption(playerName);
		}

		public static void InterruptToMob(string playerName, string name)
		{
			Data.Mob mob = GetMob(name);
			mob.Interrupted(playerName);
			Data.encounter.Interrupted(playerName);
			Data.totals.Interrupted(playerName);
		}

		/// <summary>
		/// Once a Restore entry is created it is reused; there is no current check like the one in
		/// GetMob. Creating an entry sets encounter.updated and IO.newRestore.
		/// </summary>
		private static Data.Restore GetRestore(String name)
		{
			if (Data.restores.ContainsKey(name))
				return Data.restores[name];
			Data.Restore newRestore = new Data.Restore(name);
			if (Data.restores.ContainsKey(name))
			{
				Data.restores[name] = newRestore;
				Data.orderedRestores.Add(newRestore);
			}
			else
			{
				Data.restores.Add(name, newRestore);
				Data.orderedRestores.Add(newRestore);
			}
			Data.encounter.updated = true;
			IO.newRestore = true;
			return newRestore;
		}

		/// <summary>
		/// Uses the same lookup-or-create as GetRestore, but over the totals collections, and it
		/// sets totals.updated and IO.newTotalsRestore.
		/// </summary>
		private static Data.Restore GetTotalRestore(String name)
		{
			if (Data.totalRestores.ContainsKey(name))
				return Data.totalRestores[name];
			Data.Restore newRestore = new Data.Restore(name);
			if (Data.totalRestores.ContainsKey(name))
			{
				Data.totalRestores[name] = newRestore;
				Data.orderedTotalRestores.Add(newRestore);
			}
			else
			{
				Data.totalRestores.Add(name, newRestore);
				Data.orderedTotalRestores.Add(newRestore);
			}
			Data.totals.updated = true;
			IO.newTotalsRestore = true;
			return newRestore;
		}

		/// <summary>
		/// Returns without recording anything while no encounter is current. Otherwise the heal is
		/// recorded four times with one timestamp: the target's encounter restore, the encounter,
		/// the totals, and the target's totals restore. name is the healed target, and playerName
		/// is the credited source.
		/// </summary>
		public static void HealToPlayer(string playerName, string name, Data.CriticalType critType, int heal, String skillName, string petName)
		{
			if (!Data.encounter.current)
				return;
			Data.Restore restore = GetRestore(name);
			Data.Restore totalsRestore = GetTotalRestore(name);
			DateTime now = DateTime.Now;
			restore.UpdateHeal(now, Data.encounter, playerName, petName, skillName, heal, critType);
			Data.encounter.UpdateHeal(now, playerName, petName, skillName, heal, critType);
			Data.totals.UpdateHeal(now, playerName, petName, skillName, heal, critType);
			totalsRestore.UpdateHeal(now, Data.totals, playerName, petName, skillName, heal, critType);
		}

		/// <summary>
		/// The power counterpart of HealToPlayer, with the same guard and the same order of four
		/// updates.
		/// </summary>
		public static void PowerToPlayer(string playerName, string name, Data.CriticalType critType, int power, String skillName, string petName)
		{
			if (!Data.encounter.current)
				return;
			Data.Restore restore = GetRestore(name);
			Data.Restore totalsRestore = GetTotalRestore(name);
			DateTime now = DateTime.Now;
			restore.UpdatePower(now, Data.encounter, playerName, petName, skillName, power, critType);
			Data.encounter.UpdatePower(now, playerName, petName, skillName, power, critType);
			Data.totals.UpdatePower(now, playerName, petName, skillName, power, critType);
			totalsRestore.UpdatePower(now, Data.totals, playerName, petName, skillName, power, critType);
		}
	}
}
