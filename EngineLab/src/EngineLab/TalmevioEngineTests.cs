using Talmevio.Core;

sealed class TalmevioEngineTests
{
    public void Fuzz()
    {
        // Fixed seeds make every failure reproducible by its seed number.
        for (int seed = 0; seed < 60; seed++)
        {
            var random = new Random(seed);
            var timing = new TempoMap(480, [new Tempo(0, 100 + random.Next(100))], [new Signature(0)]);
            long tick = 960;
            var notes = new List<Note>();
            for (int i = 0; i < 40; i++)
            {
                tick += 60 + random.Next(400);
                // One note in eight is a random chord mask from 1 to 31; the rest are single
                // lanes.
                int mask = random.Next(8) == 0 ? random.Next(1, 32) : 1 << random.Next(5);
                long tail = random.Next(4) == 0 ? random.Next(1, 1000) : 0;
                var gems = Enumerable.Range(0, 5).Where(l => (mask & 1 << l) != 0).Select(l => new Gem(l, tail)).ToArray();
                notes.Add(new Note(i, tick, timing.Seconds(tick), gems, (NoteKind)random.Next(3), random.Next(3) == 0, random.Next(4) == 0));
            }
            // Power phrase spans notes 5 to 12 and the solo spans notes 20 to 30.
            var track = new Track("Expert", [.. notes], [new Phrase(notes[5].Tick, notes[12].Tick)], [new Phrase(notes[20].Tick, notes[30].Tick)]);
            var frames = new List<InputFrame>();
            double time = 0;
            while (time < notes[^1].Time + 1)
            {
                // Gaps up to 80 ms; frames continue until one second after the last note.
                time += random.NextDouble() * .08;
                frames.Add(new InputFrame(time, random.Next(32), random.Next(3) == 0, random.Next(20) == 0, random.NextDouble(), null, new int?[] { null, -1, 1 }[random.Next(3)], random.Next(30) == 0));
            }
            // Even seeds run with NoFail and odd seeds can fail, so both paths are tallied.
            var plain = new GuitarEngine(track, timing, new Rules { NoFail = seed % 2 == 0 });
            var rendered = new GuitarEngine(track, timing, new Rules { NoFail = seed % 2 == 0 });
            GuitarEngine? checkpoint = null;
            int middle = frames.Count / 2;
            for (int i = 0; i < frames.Count; i++)
            {
                if (i == middle) checkpoint = plain.CreateCheckpoint();
                plain.Input(frames[i]);
                checkpoint?.Input(frames[i]);
                // Advancing to the midpoint between distinct frame times must not change any
                // judgment. Equal times are skipped so time never goes backwards.
                if (i > 0 && frames[i - 1].SongSeconds < frames[i].SongSeconds) rendered.Advance((frames[i - 1].SongSeconds + frames[i].SongSeconds) / 2);
                rendered.Input(frames[i]);
            }
            if (checkpoint is null) throw new Exception($"fuzz seed {seed}: no checkpoint");
            // Math.Max keeps engines that are already past this point from advancing backwards.
            foreach (var engine in new[] { plain, rendered, checkpoint }) engine.Advance(Math.Max(engine.Time, time + 2));
            var result = plain.Result();
            if (result.Hit != plain.Judgments.Count(j => j == Judgment.Hit) || result.Missed != plain.Judgments.Count(j => j == Judgment.Missed))
                throw new Exception($"fuzz seed {seed}: judgments do not tally with Result()");
            if (!plain.Failed && (!plain.Complete || plain.Judgments.Any(j => j == Judgment.Pending)))
                throw new Exception($"fuzz seed {seed}: unfailed run left notes unjudged");
            if (!rendered.Events.SequenceEqual(plain.Events) || rendered.Result() != result)
                throw new Exception($"fuzz seed {seed}: extra Advance calls changed the run");
            if (!checkpoint.Events.SequenceEqual(plain.Events))
                throw new Exception($"fuzz seed {seed}: checkpoint replay diverged");
        }
    }
}
