/*
 * Holds one relay's state and settings as bindable properties. Every setter goes through
 * SetProperty, so PropertyChanged fires, named after the property, only when a value actually
 * changes.
 */
using _123Helpers;

namespace _lorvaVia.Model
{
    /// <summary>
    /// One of the BMS relays: its state and, from firmware 3.2.0, its settings.
    /// </summary>
    public class Relay : BaseObject
    {
        int _nr;
        string _name;
        bool _isClosed;
        bool _hasSettings;
        bool _hasForceOff;
        bool _forceOff;
        RelayForcePositionEnum _forcePosition;
        RelayFunctionEnum _function;
        bool _invert;

        /// <summary>
        /// Assigning an equal value raises no notification. For Name this includes a different
        /// string instance with the same content, because strings compare by content.
        /// </summary>
        public int Nr { get => _nr; set => SetProperty(ref _nr, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public bool IsClosed { get => _isClosed; set => SetProperty(ref _isClosed, value); }
        /// <summary>
        /// HasSettings and HasForceOff are plain flags set by whoever fills the model; nothing here
        /// ties the other settings to them.
        /// </summary>
        public bool HasSettings { get => _hasSettings; set => SetProperty(ref _hasSettings, value); }
        public bool HasForceOff { get => _hasForceOff; set => SetProperty(ref _hasForceOff, value); }
        public bool ForceOff { get => _forceOff; set => SetProperty(ref _forceOff, value); }
        public RelayForcePositionEnum ForcePosition { get => _forcePosition; set => SetProperty(ref _forcePosition, value); }
        public RelayFunctionEnum Function { get => _function; set => SetProperty(ref _function, value); }
        public bool Invert { get => _invert; set => SetProperty(ref _invert, value); }
    }
}
