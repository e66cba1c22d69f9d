/*
 * Gives a scripted action a narrow view of the running game and keeps the actions by key.
 * CustomActionContext pairs the GameContext with one ResolutionContext, builds a fresh EvalContext
 * on each read of Eval, and passes Emit straight to the game context. EffectRegistry stores each
 * action under its Key with ordinal comparison, rejecting a null action and a duplicate key, and
 * Register returns the registry so calls chain.
 */
using System;
using System.Collections.Generic;
using EltaTia.Core.Flow;

namespace EltaTia.Core.Effects
{
    /// <summary>What a scripted action sees while it runs.</summary>
    public sealed class CustomActionContext
    {
        public GameState State => _context.State;
        public ResolutionContext Resolution { get; }
        public EvalContext Eval => Resolution.ToEval(_context.State);

        public void Emit(Events.GameEvent evt) => _context.Emit(evt);

        internal CustomActionContext(GameContext context, ResolutionContext resolution)
        {
            _context = context;
            Resolution = resolution;
        }

        private readonly GameContext _context;
    }

    /// <summary>
    /// Registry of named scripted actions referenced by effect definitions.
    /// </summary>
    public sealed class EffectRegistry
    {
        public EffectRegistry Register(ICustomAction action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (_actions.ContainsKey(action.Key))
                throw new ArgumentException($"Custom action '{action.Key}' is already registered.");
            _actions.Add(action.Key, action);
            return this;
        }

        /// <summary>
        /// A null key is looked up as the empty string, so the dictionary lookup does not throw.
        /// </summary>
        public bool TryGetAction(string key, out ICustomAction action) =>
            _actions.TryGetValue(key ?? "", out action);

        public IEnumerable<string> ActionKeys => _actions.Keys;

        private readonly Dictionary<string, ICustomAction> _actions = new Dictionary<string, ICustomAction>(StringComparer.Ordinal);
    }
}
