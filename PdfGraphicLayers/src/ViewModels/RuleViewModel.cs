/*
 * Wraps one rule model for the settings editor and routes every PropertyChanged raised by the
 * rule, its overlay, the overlay's placement, the placement's not-found fallback and each
 * primitive into the single onChanged callback. The constructor subscribes to the objects that
 * exist at that moment. AddPrimitive and RemovePrimitive keep the primitive subscriptions in step
 * with the list. OnModelChanged also re-raises the rule's own Name and Group changes, so bindings
 * to Name, Group and GroupDisplayName refresh.
 */
using System;
using System.ComponentModel;
using PdfGraphicLayers.FilterGrammar;
using PdfGraphicLayers.Infrastructure;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;

namespace PdfGraphicLayers.ViewModels
{
    /// <summary>
    /// A rule in the settings editor. Every edit of the rule, its overlay, placement or primitives
    /// calls onChanged, which saves the whole collection.
    /// </summary>
    public sealed class RuleViewModel : ViewModelBase
    {
        private readonly Action _onChanged;

        public RuleViewModel(RuleSpec model, FilterSearchExpressionContext searchExpressionContext, Action onChanged)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            SearchExpressionContext = searchExpressionContext;
            _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            // Subscriptions are taken once, from the objects present now, so a primitive must
            // enter the list through AddPrimitive to have its edits saved.
            model.PropertyChanged += OnModelChanged;
            model.Overlay.PropertyChanged += OnModelChanged;
            model.Overlay.Placement.PropertyChanged += OnModelChanged;
            model.Overlay.Placement.NotFound.PropertyChanged += OnModelChanged;
            foreach (var primitive in model.Overlay.Primitives)
            {
                primitive.PropertyChanged += OnModelChanged;
            }
        }

        public RuleSpec Model { get; }

        /// <summary>
        /// Grammar and suggestions of the filter editor.
        /// </summary>
        public FilterSearchExpressionContext SearchExpressionContext { get; }

        public string Name
        {
            get { return Model.Name; }
            set { Model.Name = value; }
        }

        public string Group
        {
            get { return Model.Group; }
            // The value is stored through RuleGroups.Normalize, so the getter can return a
            // different string than the one set.
            set { Model.Group = RuleGroups.Normalize(value); }
        }

        /// <summary>
        /// The grid's group header: rules without a group share one.
        /// </summary>
        public string GroupDisplayName => string.IsNullOrEmpty(Group) ? Strings.UngroupedRules : Group;

        public void AddPrimitive(string type)
        {
            var primitive = PrimitiveSpec.Create(type);
            Model.Overlay.Primitives.Add(primitive);
            // Subscribing after adding means later edits to the new primitive also save, and the
            // _onChanged call below saves the addition itself.
            primitive.PropertyChanged += OnModelChanged;
            _onChanged();
        }

        public void RemovePrimitive(PrimitiveSpec primitive)
        {
            // A null primitive or one not in the list changes nothing: no handler is removed and
            // no save happens.
            if (primitive == null || !Model.Overlay.Primitives.Remove(primitive))
            {
                return;
            }
            primitive.PropertyChanged -= OnModelChanged;
            _onChanged();
        }

        private void OnModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Name and Group raised by the rule itself are forwarded to the grid; changes
            // from the overlay, placement or primitives, and other rule properties, only save.
            if (sender == Model && (e.PropertyName == nameof(RuleSpec.Name) || e.PropertyName == nameof(RuleSpec.Group)))
            {
                OnPropertyChanged(e.PropertyName);
                if (e.PropertyName == nameof(RuleSpec.Group))
                {
                    // GroupDisplayName is derived from Group, so it must be raised alongside it.
                    OnPropertyChanged(nameof(GroupDisplayName));
                }
            }
            // Every change saves, whichever object sent it.
            _onChanged();
        }
    }
}
