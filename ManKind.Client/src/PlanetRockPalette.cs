/*
 * Picks rock colours for planet surfaces. Each palette is a dark and a light pigment. It comes
 * from a fixed table for listed world ids; for barren worlds not in the table, it is derived from
 * the world seed and cached per definition. TryColor blends the two pigments with two scales of
 * seeded value noise over the surface direction. It then shifts brightness by height and
 * steepness, and darkens crater floors and lightens their rims using crater lists cached per
 * world. BaseColor and PaletteName give a single summary colour and a text label per world id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;
internal static class PlanetRockPalette {
    private readonly record struct Pigments(Color Dark, Color Light);
    /// <summary>
    /// Crater lists are built once per definition object and dropped with it, since
    /// ConditionalWeakTable holds its keys weakly.
    /// </summary>
    private static readonly ConditionalWeakTable<PlanetDefinition,CraterField> CratersByWorld=new();
    /// <summary>
    /// Returns null for ids not in the table, which lets callers fall back to a generated palette
    /// or a muted colour.
    /// </summary>
    private static Pigments? NamedFor(string world)=>world switch {
        "haven.cradle"=>new(new Color(.43f,.37f,.29f),new Color(.65f,.58f,.47f)),
        "haven.kiln"=>new(new Color(.29f,.245f,.225f),new Color(.63f,.355f,.24f)),
        "haven.shoal"=>new(new Color(.6f,.49f,.335f),new Color(.8f,.7f,.525f)),
        "cinder.ashfall"=>new(new Color(.235f,.235f,.25f),new Color(.405f,.385f,.36f)),
        "cinder.glint"=>new(new Color(.405f,.385f,.265f),new Color(.62f,.575f,.39f)),
        "gloam.rime"=>new(new Color(.47f,.53f,.595f),new Color(.765f,.765f,.715f)),
        "gloam.lode"=>new(new Color(.325f,.245f,.275f),new Color(.555f,.43f,.395f)),
        "serein.alabaster"=>new(new Color(.69f,.66f,.56f),new Color(.92f,.88f,.77f)),
        "serein.cairn"=>new(new Color(.19f,.24f,.28f),new Color(.36f,.43f,.47f)),
        "morrow.ochre"=>new(new Color(.49f,.30f,.13f),new Color(.76f,.54f,.28f)),
        "morrow.mica"=>new(new Color(.45f,.43f,.49f),new Color(.69f,.65f,.73f)),
        "amber.saffron"=>new(new Color(.47f,.39f,.13f),new Color(.78f,.67f,.29f)),
        "amber.umber"=>new(new Color(.19f,.12f,.08f),new Color(.39f,.26f,.17f)),
        "kestrel.peregrine"=>new(new Color(.26f,.23f,.38f),new Color(.49f,.43f,.64f)),
        "kestrel.talon"=>new(new Color(.39f,.17f,.12f),new Color(.70f,.34f,.22f)),
        "redoubt.bastion"=>new(new Color(.12f,.16f,.22f),new Color(.28f,.33f,.42f)),
        "redoubt.nocturne"=>new(new Color(.25f,.13f,.22f),new Color(.46f,.27f,.39f)),
        _=>null,
    };
    private static Pigments? For(PlanetDefinition world) {
        var named=NamedFor(world.Id); if(named is not null)return named;
        // Only barren worlds get a generated palette; any other world without a named entry gets
        // null. GeneratedPalette wraps the struct because ConditionalWeakTable values must be
        // reference types.
        return world.Biome==Biome.Barren?GeneratedByWorld.GetValue(world,static w=>new(Generate(w.Seed))).Value:null;
    }
    private static Pigments Generate(ulong seed) {
        // Scrambles bits with alternating xor-shifts and multiplies.
        uint Mix(uint value){value^=value>>16;value*=0x7feb352d;value^=value>>15;value*=0x846ca68b;return value^(value>>16);}
        // Folds both 32-bit halves of the seed into one value before mixing.
        var a=Mix((uint)seed^(uint)(seed>>32)^0xda725b43);
        // Hue and saturation come from the low 24 bits of two hashes, scaled to 0..1; value comes
        // from the top 8 bits of the first hash.
        var h=Mix(a^0xa12ec359); float hue=(a&0xffffff)/16_777_215f; float sat=((h&0xffffff)/16_777_215f); float val=((a>>24)/255f);
        // Skips the .1125..0.55 hue band: hues below .45 map to 0..0.1125, and the rest map to
        // .55..0.99. For example, hue .2 becomes .05 and hue .9 becomes .91.
        float paintedHue=(hue<.45f)?hue*.25f:.55f+(hue-.45f)*.8f;
        var dark=Color.FromHsv(paintedHue,.12f+sat*.26f,.30f+val*.24f);
        // The light pigment shifts hue slightly, keeps 76% of the dark saturation, and adds .22 to
        // .30 brightness over the dark one, capped at .88.
        return new(dark,Color.FromHsv((paintedHue+.018f+sat*.022f)%1,(.12f+sat*.26f)*.76f,Mathf.Min(.88f,.30f+val*.24f+.22f+hue*.08f)));
    }
    public static Color BaseColor(string world) {
        // Looks up the definition first so generated palettes apply; an unknown id still checks
        // the named table, and anything without a palette returns CommandTheme.Muted.
        var defined=Worlds.ById(world); var pigments=defined is not null?For(defined):NamedFor(world); if(pigments is not Pigments p)return CommandTheme.Muted;
        return p.Dark.Lerp(p.Light,.5f);
    }
    /// <summary>
    /// Labels for named palettes; catalogued barren worlds get their display name plus a generic
    /// suffix.
    /// </summary>
    public static string PaletteName(string world) => world switch {
        "haven.cradle"=>"Warm taupe / weathered stone",
        "haven.kiln"=>"Iron rust / charcoal basalt",
        "haven.shoal"=>"Pale ochre / sandstone",
        "cinder.ashfall"=>"Ash grey / cooled basalt",
        "cinder.glint"=>"Mineral olive / dull gold",
        "gloam.rime"=>"Chalk / slate blue",
        "gloam.lode"=>"Mauve dust / umber ore",
        "serein.alabaster"=>"Ivory limestone / pale cream",
        "serein.cairn"=>"Blue grey / dark slate",
        "morrow.ochre"=>"Copper ochre / amber stone",
        "morrow.mica"=>"Silver lilac / mica dust",
        "amber.saffron"=>"Saffron mineral / yellow shale",
        "amber.umber"=>"Dark umber / bronze regolith",
        "kestrel.peregrine"=>"Violet stone / purple basalt",
        "kestrel.talon"=>"Burnt copper / red dust",
        "redoubt.bastion"=>"Navy slate / charcoal rock",
        "redoubt.nocturne"=>"Plum minerals / dark rose",
        _=>Worlds.ById(world) is {Biome:Biome.Barren} planet?planet.DisplayName+" / layered mineral regolith":"Uncatalogued rock",
    };
    public static bool TryColor(PlanetDefinition world,Vec3d direction,float height,bool steep,out Color color) {
        // Returns false, with color left default, for non-barren worlds even if they have a named
        // palette.
        color=default; if(world.Biome!=Biome.Barren||For(world) is not Pigments selected)return false;
        // Normalizing makes the noise depend only on surface direction, not on distance from the
        // centre.
        var point=direction.Normalized(); uint offset=(uint)(world.Seed^(world.Seed>>32));
        double broad=Noise(point*5.5,offset^0x487291b3),fine=Noise(point*23.0,offset^0xc92637ad);
        // Noise is 0..1, so the centred terms let broad move t by up to ±.525 and fine by ±.08
        // before clamping. For example, broad .8 and fine .4 give .5+.315-.016 = .799.
        float t=(float)Math.Clamp(0.5+(broad-.5)*1.05+(fine-.5)*.16,0,1); color=selected.Dark.Lerp(selected.Light,t);
        // Height 2 is neutral, and each 35 units shifts brightness by .2, clamped between .06
        // darker and .10 lighter. For example, height 9.5 lightens by about .043.
        float vertical=Math.Clamp((height-2f)/35f*.2f,-.06f,.10f); color=vertical>=0?color.Lightened(vertical):color.Darkened(-vertical);
        if(steep)color=color.Darkened(.07f);
        // Without surface features there are no craters to apply.
        if(world.SurfaceFeatures is null)return true;
        // Darken each impact crater's floor and brighten its displaced rim.
        foreach(var crater in CratersByWorld.GetValue(world,static w=>new CraterField(w)).Craters) {
            // Compares squared distance against the crater radius as a fraction of planet radius,
            // so the square root is taken only for points inside.
            double squaredRange=(point-crater.Feature.Center).LengthSquared/crater.RadiusSquared;
            if(squaredRange>=1)continue;
            double range=Math.Sqrt(squaredRange);
            // Floor darkening is .09 within 14% of the radius and fades smoothly to zero at half
            // the radius.
            float floor=(float)(0.09*(1-SmoothRange(0.14,0.5,range)));
            // Rim brightening is proportional to the feature's height offset here relative to its
            // full height, reaching .065 when they are equal.
            float rim=(float)(0.065*crater.Feature.OffsetMeters(point,world.Radius)/crater.Feature.HeightMeters);
            color=color.Darkened(floor).Lightened(rim);
        }
        return true;
    }
    private readonly record struct Crater(TerrainFeature Feature, double RadiusSquared);
    private sealed class CraterField { public readonly IReadOnlyList<Crater> Craters;
        /// <summary>
        /// Keeps only crater features, storing each radius divided by the planet radius, squared.
        /// </summary>
        public CraterField(PlanetDefinition world){var craters=new List<Crater>();foreach(var feature in new TerrainSampler(world).Features) if(feature.Kind==TerrainFeatureKind.Crater){var range=feature.RadiusMeters/world.Radius;craters.Add(new(feature,range*range));}Craters=craters;}}
    private sealed class GeneratedPalette { public readonly Pigments Value; public GeneratedPalette(Pigments value)=>Value=value; }
    private static readonly ConditionalWeakTable<PlanetDefinition,GeneratedPalette> GeneratedByWorld=new();
    /// <summary>
    /// Trilinear value noise: hashes the eight lattice corners around p and blends them with
    /// quintic weights, giving 0..1.
    /// </summary>
    private static double Noise(Vec3d p,uint seed){int x=(int)Math.Floor(p.X),y=(int)Math.Floor(p.Y),z=(int)Math.Floor(p.Z);double tx=Smooth(p.X-x),ty=Smooth(p.Y-y),tz=Smooth(p.Z-z);
     double xy0=Lerp(Hash(x,y,z,seed),Hash(x+1,y,z,seed),tx),xy1=Lerp(Hash(x,y+1,z,seed),Hash(x+1,y+1,z,seed),tx);
     double xy2=Lerp(Hash(x,y,z+1,seed),Hash(x+1,y,z+1,seed),tx),xy3=Lerp(Hash(x,y+1,z+1,seed),Hash(x+1,y+1,z+1,seed),tx);
     return Lerp(Lerp(xy0,xy1,ty),Lerp(xy2,xy3,ty),tz);}
    /// <summary>
    /// Quintic fade 6t^5-15t^4+10t^3 has zero slope and curvature at 0 and 1, so cell seams stay
    /// smooth.
    /// </summary>
    private static double Smooth(double t)=>t*t*t*(t*(t*6-15)+10);
    private static double SmoothRange(double from,double to,double value) {
        // Smoothstep: 0 at or below from, 1 at or above to.
        double t=Math.Clamp((value-from)/(to-from),0,1);
        return t*t*(3-2*t);
    }
    private static double Lerp(double a,double b,double t)=>a+(b-a)*t;
    /// <summary>
    /// Hashes lattice coordinates with the seed and scales the low 24 bits to 0..1; multiplications
    /// wrap under unchecked.
    /// </summary>
    private static double Hash(int x,int y,int z,uint seed){unchecked{int n=(int)seed^x*unchecked((int)0x9e3779b9)^y*unchecked((int)0x85ebca6b)^z*unchecked((int)0xc2b2ae35);
        int m=(n^(int)((uint)n>>16))*0x7feb352d,k=(m^(int)((uint)m>>15))*unchecked((int)0x846ca68b);return ((uint)(k^(int)((uint)k>>16))&0xffffff)/16_777_215.0;}}
}
