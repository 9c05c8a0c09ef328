/*
 * Drives the town's ambient sound each frame from the listener position, the nearby cars and the
 * game hour. Every quarter second it pushes scaled ambience bed levels and picks which house
 * emitters get music voices. Every frame it sets up to three car engine voices, one bus voice and
 * the house voice levels, plays scheduled horn and siren one-shots, and rings a bell on certain
 * hour crossings. Voices are opened on first need and kept in fields until Dispose closes them and
 * empties the beds.
 */
using WelneLia.Core.School;using Microsoft.Xna.Framework;namespace WelneLia.Core.Audio;
public sealed class TownAudio : IDisposable
{
    public const float TownLevel=0.5f;
    const int CarSlots=3;const int HouseSlots=3;
    /// <summary>
    /// Slots are filled nearest car first each frame; a slot left unused is muted, not closed, so
    /// its voice is reused later.
    /// </summary>
    AudioService.LoopVoice?[] _carVoices=new AudioService.LoopVoice?[CarSlots];
    /// <summary>
    /// Keyed by index into _emitters, so that list must keep its order for this object's lifetime.
    /// </summary>
    readonly Dictionary<int,AudioService.LoopVoice> _houseVoices=new();
    AudioService.LoopVoice? _busVoice;
    readonly SpotScheduler _spots;
    readonly IReadOnlyList<Emitter> _emitters;readonly string _areaId;
    float _mixTimer;
    readonly List<(float Dist,CarSound Car)> _near=new();
    /// <summary>
    /// Negative means no hour seen yet, so the first Update only records the hour and never chimes.
    /// </summary>
    double _lastHour=-1;

    public TownAudio(IReadOnlyList<Emitter> emitters,string areaId)
    {
        _emitters=emitters;_areaId=areaId;
        _spots=new SpotScheduler(new[]
        {
            new Spot(new[]{"car_horn_1"},50,160,interval:0.3f,jitter:0.07f,volume:0.5f),
            new Spot(new[]{"siren_1"},160,420,interval:0.12f,jitter:0.07f,volume:0.5f),
        },seed:0);
    }

    const float CarRange=30;

    // `cars` comes from the world (population manager + bus). The audio layer
    // never reads the RNG or the transit model itself.
    public void Update(float seconds,Vector2 listener,Func<Vector2,float> panOf,
        IReadOnlyList<CarSound> cars,int treesNear,float edgeDistance,
        double hour,float night)
    {
        _near.Clear();
        foreach(var c in cars)
        {
            float dist=Vector2.Distance(listener,c.Position);
            if(dist<CarRange)_near.Add((dist,c));
        }
        _near.Sort((a,b)=>a.Dist.CompareTo(b.Dist));

        // The timer starts at zero, so the first Update mixes at once and later mixes follow every
        // 0.25 s of game time.
        _mixTimer-=seconds;
        if(_mixTimer<=0)
        {
            _mixTimer=0.25f;
            var beds=TownSoundMix.Beds(listener,_emitters,treesNear,edgeDistance,_near.Count,hour,night,_areaId);
            // Every bed level is scaled by TownLevel; the keys are copied first so the loop does
            // not enumerate the dictionary it is writing to.
            foreach(var key in new List<string>(beds.Keys))beds[key]*=TownLevel;
            AudioService.SetBeds(beds);
            UpdateHouseVoices(listener,hour);
        }

        UpdateCarVoices(panOf);
        UpdateHouseLevels(listener,panOf,hour);

        foreach(var spot in _spots.Update(seconds))
        {
            // A horn only sounds while at least one car or bus is within CarRange.
            if(spot.Name=="car_horn_1" && _near.Count==0)continue;
            AudioService.PlaySfx(spot.Name,spot.Volume*TownLevel,
                pitchJitter:0.05f,pan:spot.Pan);
        }

        // Church bell at 8:00, midday and 18:00. Fires on the hour crossing,
        // not on a timer, so a paused world never chimes and fast-forward
        // never stacks them.
        if(_lastHour>=0)
        {
            // For example, a previous hour of 7.9 and a current hour of 8.1 count as crossing 8,
            // so one chime plays.
            bool Crossed(double at)=>(_lastHour<at)&&(hour>=at);
            if(Crossed(8)||Crossed(12)||Crossed(18))
                AudioService.PlaySfx("church_bell_1",volume:0.11f);
        }
        _lastHour=hour;
    }

    void UpdateCarVoices(Func<Vector2,float> panOf)
    {
        int slot=0;
        (float Dist,CarSound Car)? bus=null;float busDist=0;
        foreach(var (dist,car) in _near)
        {
            if(car.IsBus)
            {
                // There is one persistent bus voice, so it gets the nearest
                // bus rather than losing the race to three cars.
                if(bus==null){bus=(dist,car);busDist=dist;}
                continue;
            }
            // Continue rather than break, so a bus further down the sorted list can still claim
            // the bus voice.
            if(slot>=CarSlots)continue;

            ref var inVoice=ref _carVoices[slot];
            inVoice??=AudioService.OpenVoice("car_engine");
            float speed01=Math.Clamp(car.Speed/6f,0,1);
            // For example, speed 3 gives speed01 0.5, so the volume is 0.5 × falloff × 0.345, and
            // the pitch below is -0.55 + 0.33 = -0.22.
            float vol=TownLevel*TownSoundMix.Falloff(dist,CarRange)*(0.12f+0.45f*speed01);
            _carVoices[slot]?.Set(vol,-0.55f+car.Speed*0.11f,panOf(car.Position)*0.8f);
            slot++;
        }
        // Mutes the slots that no nearby car filled this frame.
        for(int i=Math.Min(slot,CarSlots);i<CarSlots;i++)
            _carVoices[i]?.Set(0,0,0);

        if(bus is (_,var bCar))
        {
            _busVoice??=AudioService.OpenVoice("bus_engine");
            float speed01=Math.Clamp(bCar.Speed/6f,0,1);
            // Falloff uses 36, but only buses closer than CarRange reach this list.
            float vol=TownLevel*TownSoundMix.Falloff(busDist,36)*(0.2f+0.5f*speed01);
            _busVoice?.Set(vol,-0.4f+bCar.Speed*0.09f,panOf(bCar.Position)*0.8f);
        }
        else _busVoice?.Set(0,0,0);
    }

    void UpdateHouseVoices(Vector2 listener,double hour)
    {
        var candidates=new List<(float Dist,int EmitterIndex)>();
        for(int i=0;i<_emitters.Count;i++)
        {
            var e=_emitters[i];
            // Only emitter kinds at or after HouseMusicA in the enum count as houses.
            if((int)e.Kind<(int)EmitterKind.HouseMusicA)continue;
            if(!TownSoundMix.ActiveAt(e.Kind,hour))continue;
            float dist=Vector2.Distance(listener,e.Position);
            if(dist<e.Radius)candidates.Add((dist,i));
        }
        candidates.Sort((a,b)=>a.Item1.CompareTo(b.Item1));

        var wanted=new HashSet<int>();
        for(int i=0;i<Math.Min(HouseSlots,candidates.Count);i++)
            wanted.Add(candidates[i].EmitterIndex);

        foreach(int idx in new List<int>(_houseVoices.Keys))
        {
            if(wanted.Contains(idx))continue;
            // Closes voices for houses that are no longer among the nearest three.
            _houseVoices[idx].Dispose();_houseVoices.Remove(idx);
        }
        foreach(int idx in wanted)
        {
            if(_houseVoices.ContainsKey(idx))continue;
            var voice=AudioService.OpenVoice(TownSoundMix.HouseSound(_emitters[idx].Kind));
            // A failed open leaves the house without a voice; the next mix tries again.
            if(voice!=null)_houseVoices[idx]=voice;
        }
    }

    void UpdateHouseLevels(Vector2 listener,Func<Vector2,float> panOf,double hour)
    {
        foreach(var (idx,voice) in _houseVoices)
        {
            var e=_emitters[idx];
            float dist=Vector2.Distance(listener,e.Position);
            float vol=TownLevel*TownSoundMix.Falloff(dist,e.Radius)*TownSoundMix.HouseVolume(e.Kind);
            // ActiveAt is checked every frame, so a house falls silent as soon as its hours end
            // rather than waiting for the next mix.
            voice.Set(TownSoundMix.ActiveAt(e.Kind,hour)?vol:0,0,panOf(e.Position)*0.7f);
        }
    }

    public void Dispose()
    {
        foreach(var v in _carVoices)v?.Dispose();
        _busVoice?.Dispose();
        foreach(var v in _houseVoices.Values)v.Dispose();
        _houseVoices.Clear();
        AudioService.SetBeds(new Dictionary<string,float>());
    }
}
