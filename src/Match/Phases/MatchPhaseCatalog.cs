/*
 * Holds the factories that build a match's phase objects, along with the phase the match starts
 * in, and checks the phase set each time it is built. The constructor checks only that the list is
 * non-null and non-empty. CreatePhases calls every factory in list order and fails on a null
 * result, a repeated phase ID, or an initial phase that none of the built phases carries. Default
 * registers four phases and starts at Prepare.
 */
using System;
using System.Collections.Generic;

namespace ButlersMansion.Match.Phases
{
    /// <summary>
    /// Explicit composition mapping from initial phase ID to implementation.
    ///
    /// Kept as a factory catalog rather than a single eager instance so a Match
    /// can own one fresh phase object per phase.
    /// </summary>
    internal sealed class MatchPhaseCatalog
    {
        private readonly IReadOnlyList<Func<IMatchPhase>> _phaseFactories;

        public MatchPhase InitialPhase { get; }

        internal MatchPhaseCatalog(
            MatchPhase initialPhase,
            IReadOnlyList<Func<IMatchPhase>> phaseFactories)
        {
            ArgumentNullException.ThrowIfNull(phaseFactories);
            InitialPhase = initialPhase;
            // Only emptiness can be checked here; duplicate or unregistered IDs show up only once
            // the factories run, so CreatePhases checks those.
            if (phaseFactories.Count <= 0)
            {
                throw new ArgumentException(
                    "A match phase catalog must contain at least one phase.",
                    nameof(phaseFactories));
            }

            _phaseFactories = phaseFactories;
        }

        public IReadOnlyList<IMatchPhase> CreatePhases()
        {
            List<IMatchPhase> phases = new(_phaseFactories.Count);
            HashSet<MatchPhase> seenPhases = new();
            foreach (Func<IMatchPhase> factory in _phaseFactories)
            {
                IMatchPhase phase = factory()
                    ?? throw new InvalidOperationException("Match phase factory returned null.");
                // HashSet.Add returns false on a repeated Id, so two factories that both build an
                // ActionPhase fail here.
                if (!seenPhases.Add(phase.Id))
                    throw new InvalidOperationException($"Duplicate match phase registered: {phase.Id}");
                phases.Add(phase);
            }

            if (!seenPhases.Contains(InitialPhase))
                throw new InvalidOperationException($"Initial match phase {InitialPhase} is not registered.");

            return phases;
        }

        public static MatchPhaseCatalog Default { get; } = new(
            MatchPhase.Prepare,
            new Func<IMatchPhase>[]
            {
                static () => new PreparePhase(),
                static () => new RoleRevealPhase(),
                static () => new ActionPhase(),
                static () => new ResultPhase(),
            });
    }
}
