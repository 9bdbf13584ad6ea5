/*
 * Encodes an optional settlement view and a list of food-reserve percentages into a LiteNetLib
 * writer, and decodes them behind a one-byte marker. Write emits the marker, a presence byte of 0
 * or 1, the fixed-layout city fields when present, then a uint16 reserve count and (core id,
 * percent byte) pairs. ReadOptional leaves the reader untouched and returns null when the marker
 * is absent, so the block can be omitted from a message. Otherwise it calls Require before each
 * read and Validate on each city, and it rethrows reader exceptions as InvalidDataException.
 */
namespace ManKind.Net;

using LiteNetLib.Utils;

public sealed record FoodReserveView(int CoreId, int Percent);

internal static class CityViewCodec
{
    /// <summary>
    /// ReadOptional only peeks at this byte, so a payload without the block is not consumed.
    /// </summary>
    public const byte Marker = 0xAD;
    const int MaxCityEntries = 8;

    public static void Write(NetDataWriter w, CityView? city,
        System.Collections.Generic.IReadOnlyList<FoodReserveView> reserves)
    {
        w.Put(Marker);
        w.Put((byte)(city is null ? 0 : 1));
        if (city is not null)
        {
            // Validating first keeps the narrowing casts below lossless: morale and cover values
            // stay within 1000, SecondsToPayout within ushort.MaxValue and Tier within 1..255; the
            // field order must match the CityView constructor arguments in ReadOptional.
            Validate(city);
            w.Put(city.Id);
            w.Put(city.Residents);
            w.Put(city.Cap);
            w.Put((ushort)city.Morale);
            w.Put((ushort)city.Target);
            w.Put((ushort)city.Supply);
            w.Put(city.FoodInReachGrams);
            w.Put(city.MealGrams);
            w.Put(city.DayCredits);
            w.Put(city.DayCap);
            w.Put((ushort)city.SecondsToPayout);
            w.Put((ushort)city.ClinicCover);
            w.Put((ushort)city.EntertainmentCover);
            w.Put((ushort)city.NurseryCover);
            w.Put((byte)city.Tier);
            w.Put(city.ResidentSpace);
            w.Put(city.SizeLimit);
        }
        // Reserve count is uint16 and independent of the presence of a settlement.
        w.Put((ushort)reserves.Count);
        foreach (var reserve in reserves)
        {
            // Checked before the byte cast, so a value such as 300 is rejected instead of being
            // written as 44.
            if (reserve.Percent is < 0 or > 100) throw new System.IO.InvalidDataException("Invalid food reserve.");
            w.Put(reserve.CoreId);
            w.Put((byte)reserve.Percent);
        }
    }

    public static (CityView? City, System.Collections.Generic.List<FoodReserveView> Reserves)? ReadOptional(
        NetDataReader r, int cores)
    {
        // A missing or different first byte returns null before anything is read.
        if (r.AvailableBytes == 0 || r.PeekByte() != Marker) return null;
        r.GetByte();
        try
        {
            Require(r, 1);
            // The writer's presence byte is read as an entry count here.
            var count = r.GetByte();
            // Up to 8 entries are accepted; each one is size-checked and validated, but only the
            // first is kept.
            if (count > MaxCityEntries)
                throw new System.IO.InvalidDataException("Too many cities.");
            CityView? city = null;
            for (var i = 0; i < count; i++)
            {
                // 63 bytes in total, in the same order and widths that Write uses.
                Require(r, 4 + 4 + 4 + 2 + 2 + 2 + 8 + 8 + 8 + 4 + 2 + 2 + 2 + 2 + 1 + 4 + 4);
                var entry = new CityView(r.GetInt(), r.GetInt(), r.GetInt(), r.GetUShort(), r.GetUShort(),
                    r.GetUShort(), r.GetLong(), r.GetLong(), r.GetLong(), r.GetInt(), r.GetUShort(),
                    r.GetUShort(), r.GetUShort(), r.GetUShort(), r.GetByte(), r.GetInt(), r.GetInt());
                Validate(entry);
                city ??= entry;
            }
            Require(r, 2);
            var reserveCount = r.GetUShort();
            // cores is the caller's upper bound, and it is checked before the list is allocated
            // with reserveCount.
            if (reserveCount > cores)
                throw new System.IO.InvalidDataException("More food reserves than cores.");
            var reserves = new System.Collections.Generic.List<FoodReserveView>(reserveCount);
            for (var i = 0; i < reserveCount; i++)
            {
                Require(r, 4 + 1);
                var reserve = new FoodReserveView(r.GetInt(), r.GetByte());
                // Percent comes from a byte, so only the upper bound can fail.
                if (reserve.Percent > 100) throw new System.IO.InvalidDataException("Invalid food reserve.");
                reserves.Add(reserve);
            }
            return (city, reserves);
        }
        catch (System.Exception e) when (e is System.InvalidOperationException or System.ArgumentException
            or System.IndexOutOfRangeException)
        {
            throw new System.IO.InvalidDataException("Malformed settlement state.", e);
        }
    }

    static void Require(NetDataReader r, int bytes)
    {
        if (r.AvailableBytes < bytes) throw new System.IO.InvalidDataException("Truncated settlement state.");
    }

    /// <summary>
    /// Rejects a non-positive Id, negative amounts, and out-of-range scaled values or tier.
    /// </summary>
    static void Validate(CityView c)
    {
        if (c.Id <= 0 || c.Residents < 0 || c.Cap < 0 || c.Morale is < 0 or > 1000 || c.Target is < 0 or > 1000
            || c.Supply is < 0 or > 1000 || c.FoodInReachGrams < 0 || c.MealGrams < 0 || c.DayCredits < 0
            || c.DayCap < 0 || c.SecondsToPayout is < 0 or > ushort.MaxValue || c.Tier is < 1 or > byte.MaxValue
            || c.ClinicCover is < 0 or > 1000 || c.EntertainmentCover is < 0 or > 1000
            || c.NurseryCover is < 0 or > 1000 || c.ResidentSpace < 0 || c.SizeLimit < 0)
            throw new System.IO.InvalidDataException("Invalid settlement state.");
    }
}
