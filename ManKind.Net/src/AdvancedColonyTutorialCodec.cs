/*
 * Encodes and decodes an optional advanced-colony tutorial block in LiteNetLib streams. Write
 * checks the view, then puts a marker byte and every field in a fixed order. ReadOptional peeks
 * for that marker and reads the fields back in the same order, checking the remaining size before
 * each run of fixed-width fields. Both directions apply the same Validate rules, so a view that
 * cannot be written cannot be read either. Any decoding failure after the marker comes out as
 * InvalidDataException.
 */
using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Net;

/// <summary>Optional raw tutorial block after the starter prefix.</summary>
internal static class AdvancedColonyTutorialCodec
{
    /// <summary>
    /// Leading byte that signals the block is present; ReadOptional treats any other next byte as
    /// absence.
    /// </summary>
    private const byte Marker = 0xAC;

    public static void Write(NetDataWriter writer, AdvancedColonyTutorialView view)
    {
        // Validation runs before any byte is put, so a rejected view leaves nothing partial in the
        // writer; the Put order below must match the read order in ReadOptional.
        Validate(view);
        writer.Put(Marker);
        writer.Put((byte)view.Stage);
        writer.Put((ushort)view.Achievements);
        writer.Put((byte)view.Blocker);
        writer.Put(view.PlanetId);
        writer.Put(view.PlantId);
        writer.Put(view.HabitatId);
        writer.Put(view.AssemblyId);
        writer.Put(view.LanderId);
        writer.Put(view.SecondsToShift);
        writer.Put(view.CompletedTl1Techs);
        writer.Put(view.RequiredTl1Techs);
        writer.Put(view.ExitSystemId);
        writer.Put((byte)view.Fuel);
        writer.Put(view.FuelGrams);
        writer.Put(view.FuelRequiredGrams);
        writer.Put((byte)view.GateReadiness);
    }

    public static AdvancedColonyTutorialView? ReadOptional(NetDataReader reader)
    {
        // Peeking leaves the reader untouched when the block is absent, so the caller can go on
        // reading what follows.
        if (reader.AvailableBytes == 0 || reader.PeekByte() != Marker) return null;
        reader.GetByte();
        try
        {
            // 4 bytes: the stage byte, the achievement ushort and the blocker byte. Later checks
            // ask for 28 bytes for seven ints and 18 for a byte, two longs and a byte.
            Require(reader, 4);
            AdvancedColonyStage stage = (AdvancedColonyStage)reader.GetByte();
            StarterTutorialAchievement achievements = (StarterTutorialAchievement)reader.GetUShort();
            AdvancedColonyBlocker blocker = (AdvancedColonyBlocker)reader.GetByte();
            string planetId = ReadId(reader);
            Require(reader, 28);
            int plantId = reader.GetInt();
            int habitatId = reader.GetInt();
            int assemblyId = reader.GetInt();
            int landerId = reader.GetInt();
            int seconds = reader.GetInt();
            int completed = reader.GetInt();
            int required = reader.GetInt();
            string exitSystemId = ReadId(reader);
            Require(reader, 18);
            ResourceType fuel = (ResourceType)reader.GetByte();
            long grams = reader.GetLong();
            long need = reader.GetLong();
            CommandResult gate = (CommandResult)reader.GetByte();
            AdvancedColonyTutorialView view = new(stage, achievements, blocker, planetId, plantId, habitatId,
                assemblyId, landerId, seconds, completed, required, exitSystemId, fuel, grams, need, gate);
            Validate(view);
            return view;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("Malformed advanced colony tutorial state.", e);
        }
    }

    private static string ReadId(NetDataReader reader)
    {
        Require(reader, 2);
        // The ushort prefix minus one is taken as the byte count, so a prefix of 4 means 3 bytes
        // and 5 bytes must remain; a zero prefix is clamped to 0.
        int wire = Math.Max(0, reader.PeekUShort() - 1);
        if (wire > 512) throw new InvalidDataException("Oversized advanced tutorial identifier.");
        Require(reader, 2 + wire);
        string value = reader.GetString();
        // The byte cap bounds the read itself; this cap limits characters to the 128 that Validate
        // also enforces.
        if (value.Length > 128) throw new InvalidDataException("Oversized advanced tutorial identifier.");
        return value;
    }

    private static void Require(NetDataReader reader, int bytes)
    {
        if (reader.AvailableBytes < bytes) throw new InvalidDataException("Truncated advanced colony tutorial state.");
    }

    private static void Validate(AdvancedColonyTutorialView view)
    {
        // Every listed low achievement bit (mask 0x3FF) must be set; None is never sent, and
        // CompletedTl1Techs may not exceed RequiredTl1Techs.
        bool ok = Enum.IsDefined(view.Stage) && view.Stage != AdvancedColonyStage.None &&
            Enum.IsDefined(view.Blocker) && Enum.IsDefined(view.Fuel) && Enum.IsDefined(view.GateReadiness) &&
            ((int)view.Achievements & 0x3FF) == 0x3FF &&
            view.PlanetId is not null && view.PlanetId.Length <= 128 && view.ExitSystemId is not null &&
            view.ExitSystemId.Length <= 128 && view.PlantId >= 0 && view.HabitatId >= 0 && view.AssemblyId >= 0 &&
            view.LanderId >= 0 && view.SecondsToShift >= 0 && view.SecondsToShift <= 600 &&
            view.CompletedTl1Techs >= 0 && view.CompletedTl1Techs <= view.RequiredTl1Techs &&
            view.RequiredTl1Techs >= 0 && view.RequiredTl1Techs <= TechCatalog.All.Length &&
            view.FuelGrams >= 0 && view.FuelRequiredGrams >= 0;
        if (!ok) throw new InvalidDataException("Invalid advanced colony tutorial state.");
    }
}
