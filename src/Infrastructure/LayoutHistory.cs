/*
 * Clamps layout coordinates and can snap them to half units, and keeps a bounded undo/redo history
 * of committed layout snapshots. The history stores only clones: it copies each value on the way
 * in and hands out copies on the way out, so edits to returned values never alter stored states.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Pure geometry helper for moving and resizing layout elements.</summary>
    public static class LayoutGeometry
    {
        /// <summary>
        /// Snapping rounds to the nearest half unit before clamping to 0..available. For example,
        /// 3.3 doubles to 6.6, rounds to 7 and halves to 3.5.
        /// </summary>
        public static double Move(double value, double available, bool snap) { return Math.Max(0, Math.Min(available, snap ? Math.Round(value*2,MidpointRounding.AwayFromZero)/2 : value)); }
        public static double Resize(double value, double available, double minimum, bool snap) { return Math.Max(minimum, Math.Min(available, snap ? Math.Round(value*2)/2 : value)); }
    }

    public sealed class LayoutHistory<T>
    {
        private readonly Func<T,T> _clone;
        private readonly Func<T,T,bool> _same;
        private readonly List<T> _undo = new List<T>();
        private readonly List<T> _redo = new List<T>();
        private T _committed;
        public bool CanUndo { get { return _undo.Count>0; } }
        public bool CanRedo { get { return _redo.Count>0; } }
        public LayoutHistory(T initial, Func<T,T> clone, Func<T,T,bool> same) { _clone=clone; _same=same; _committed=clone(initial); }
        /// <summary>
        /// Unchanged values are ignored, so no empty undo steps appear. The undo list keeps at most
        /// 100 states and drops the oldest first, and any new commit clears redo.
        /// </summary>
        public void Commit(T value) { if (_same(_committed,value)) return; _undo.Add(_clone(_committed)); if(_undo.Count>100)_undo.RemoveAt(0); _redo.Clear(); _committed=_clone(value); }
        public T Cancel() { return _clone(_committed); }
        public T Undo() { if(!CanUndo) return Cancel(); _redo.Add(_clone(_committed)); _committed=_clone(_undo[_undo.Count-1]); _undo.RemoveAt(_undo.Count-1); return Cancel(); }
        public T Redo() { if(!CanRedo) return Cancel(); _undo.Add(_clone(_committed)); _committed=_clone(_redo[_redo.Count-1]); _redo.RemoveAt(_redo.Count-1); return Cancel(); }
    }
}
