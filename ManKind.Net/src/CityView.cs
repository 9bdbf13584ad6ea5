using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>One city's readout, built from the simulation's city record.</summary>
/// <param name="Cap">Maximum population.</param>
/// <param name="Morale">The city's morale.</param>
/// <param name="Target">The population the city is heading for.</param>
/// <param name="Supply">Food held ready.</param>
/// <param name="FoodInReachGrams">Food within the colony's reach, in grams.</param>
/// <param name="MealGrams">The daily meal quantity, in grams.</param>
/// <param name="DayCredits">Days of pay the colony holds.</param>
/// <param name="DayCap">The most days of pay that can be held.</param>
/// <param name="SecondsToPayout">Seconds until the open day is paid.</param>
/// <param name="ClinicCover">The clinic's cover for this city.</param>
/// <param name="EntertainmentCover">The entertainment cover for this city.</param>
/// <param name="NurseryCover">The nursery cover for this city.</param>
/// <param name="Tier">The city's population tier.</param>
/// <param name="ResidentSpace">Space for residents in this city.</param>
/// <param name="SizeLimit">The population this city is allowed right now.</param>
public sealed record CityView(int Id, int Residents, int Cap, int Morale, int Target, int Supply,
    long FoodInReachGrams, long MealGrams, long DayCredits = 0, int DayCap = 0, int SecondsToPayout = 0,
    int ClinicCover = 0, int EntertainmentCover = 0, int NurseryCover = 0, int Tier = 1,
    int ResidentSpace = 0, int SizeLimit = 0)
{
    /// <summary>Nobody here and nothing in supply.</summary>
    public bool EmptiedByFamine => Residents == 0 && Supply == 0;

    /// <summary>
    /// Pay and cover fields are not copied from the readout and keep their defaults: 0, with tier
    /// 1.
    /// </summary>
    public static CityView From(PlanetSimulation.CityReadout c) => new(c.Id, c.Residents, c.Cap,
        c.Morale, c.Target, c.Supply, c.FoodInReach, c.MealGrams, ResidentSpace: c.ResidentSpace, SizeLimit: c.SizeLimit);
}
