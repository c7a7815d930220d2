/*
 * Converts chart ticks to seconds and to measure counts, and seconds back to ticks. The
 * constructor validates and sorts the tempo and signature changes, then precomputes the running
 * seconds at each tempo change and the running measure count at each signature change. Each lookup
 * binary-searches the segment in force and extends it linearly.
 */
namespace Talmevio.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class TempoMap
{
    private readonly double[] times,measures;
    public int Resolution{get;}
    public double Offset{get;}
    public Tempo[] Tempos{get;}
    public Signature[] Signatures{get;}
    public TempoMap(int resolution,IEnumerable<Tempo> tempos,IEnumerable<Signature> signatures,double offset=0)
    {
        if(resolution<=0 || !double.IsFinite(offset)) throw new FormatException("Invalid chart timing.");
        Resolution=resolution;Offset=offset;
        // Changes sharing a tick collapse to the last one given.
        Tempos=tempos.GroupBy(t=>t.Tick).Select(g=>g.Last()).OrderBy(t=>t.Tick).ToArray();
        if(Tempos.Length==0 || Tempos[0].Tick!=0 || Tempos.Any(t=>t.Tick<0 || !double.IsFinite(t.Bpm) || t.Bpm<=0))
            throw new FormatException("Tempo map must start at zero and have positive finite BPMs.");
        Signatures=signatures.GroupBy(s=>s.Tick).Select(g=>g.Last()).OrderBy(s=>s.Tick).ToArray();
        if(Signatures.Length==0 || Signatures[0].Tick!=0)
            Signatures=new Signature[]{new(0,4,4)}.Concat(Signatures).ToArray();
        if(Signatures.Any(s=>s.Tick<0 || s.Numerator<=0 || s.Denominator<=0)) throw new FormatException("Invalid time signature.");
        times=new double[Tempos.Length];times[0]=offset;
        for(int i=1;i<times.Length;i++)
            times[i]=times[i-1]+(Tempos[i].Tick-Tempos[i-1].Tick)*60.0/(Resolution*Tempos[i-1].Bpm);
        measures=new double[Signatures.Length];
        for(int i=1;i<measures.Length;i++)
            measures[i]=measures[i-1]+(Signatures[i].Tick-Signatures[i-1].Tick)/TicksPerMeasure(Signatures[i-1]);
    }
    private double TicksPerMeasure(Signature s) => Resolution*4.0*s.Numerator/s.Denominator;
    /// <summary>
    /// Returns the last index whose predicate holds, or 0 when none does, so values before the
    /// first entry extrapolate from the first segment.
    /// </summary>
    private static int Find(int length,Func<int,bool> atOrBefore)
    {
        int lo=0,hi=length;
        while(lo<hi) {int m=(lo+hi)/2;if(atOrBefore(m))lo=m+1;else hi=m;}
        return Math.Max(0,lo-1);
    }
    public double Seconds(double tick) {int i=Find(Tempos.Length,j=>Tempos[j].Tick<=tick);return times[i]+(tick-Tempos[i].Tick)*60.0/(Resolution*Tempos[i].Bpm);}
    /// <summary>
    /// Inverts Seconds; times before Offset yield negative ticks.
    /// </summary>
    public double TickAt(double seconds){int i=Find(times.Length,j=>times[j]<=seconds);return Tempos[i].Tick+(seconds-times[i])*Resolution*Tempos[i].Bpm/60.0;}
    public double MeasuresAt(double tick) {int i=Find(Signatures.Length,j=>Signatures[j].Tick<=tick);return measures[i]+(tick-Signatures[i].Tick)/TicksPerMeasure(Signatures[i]);}
}
