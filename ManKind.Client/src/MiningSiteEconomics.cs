/*
 * Converts a mining yield into a Quote of tonnes per hour and seconds per tonne, plus gross
 * credits and extractor payback when the home system's station trades the resource. Describe
 * renders a Quote as invariant-culture text, with times formatted by Duration.
 */
namespace ManKind.Client;
using System;
using System.Globalization;
using Sim.Station;
using Sim.Simulation;
using Sim.Systems;

public static class MiningSiteEconomics
{
    public sealed record Quote(double TonnesPerHour, double SecondsPerTonne, string? HomeMarket,
                               double? GrossCreditsPerHour, double? ExtractorCreditPaybackHours);
    public static Quote? Estimate(MiningFootprint.Yield output, bool fullySurveyed, StarSystemDef? home)
    {
        // Returns null for unsurveyed or empty yields, and for a resource byte beyond the price
        // table, which keeps the Prices lookup below in range.
        if (!fullySurveyed || output.Incidence <= 0 || output.GramsPerSecond <= 0 ||
            (byte)output.Resource >= HavenStation.Prices.Length) return null;
        // Grams per second to tonnes per hour: 500 g/s gives 500 / 1,000,000 × 3600 = 1.8 t/h, and
        // 2000 s per tonne.
        double tonnesPerHour = output.GramsPerSecond / 1_000_000.0 * 3600;
        double seconds = 1_000_000.0 / output.GramsPerSecond;
        string? market = home?.HasStation == true ? home.Name : null;
        double? gross = null;
        double? payback = null;
        if (home?.HasStation == true && home.Trades(output.Resource))
        {
            double price = HavenStation.Prices[(byte)output.Resource].Item2;
            if (price > 0)
            {
                gross = tonnesPerHour * price;
                // Payback hours is the extractor's credit cost over gross credits per hour; the
                // positive-price check keeps this from dividing by zero.
                payback = StructureCatalog.Get(StructureKind.Extractor).CostCredits / gross;
            }
        }
        return new Quote(tonnesPerHour, seconds, market, gross, payback);
    }
    public static string Describe(Quote quote)
    {
        string labour = "First 1 t ~" + Duration(quote.SecondsPerTonne);
        if (quote.GrossCreditsPerHour is not double gross || quote.ExtractorCreditPaybackHours is not double payback)
            return labour + (quote.HomeMarket is null ? "" : " · not bought at " + quote.HomeMarket);
        return string.Create(CultureInfo.InvariantCulture, $"{labour} · {quote.HomeMarket} gross {gross:0.###} cr/h\nExtractor credits only ~{Duration(payback * 3600)}");
    }
    static string Duration(double seconds)
    {
        if (seconds < 120) return Math.Max(1, (long)Math.Round(seconds)).ToString(CultureInfo.InvariantCulture) + " s";
        long minutes = Math.Max(1, (long)Math.Round(seconds / 60));
        // 7500 s rounds to 125 min and shows as "2 h 5 min"; 7200 s shows as "2 h".
        return minutes < 60 ? minutes.ToString(CultureInfo.InvariantCulture) + " min" : minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
    }
}
