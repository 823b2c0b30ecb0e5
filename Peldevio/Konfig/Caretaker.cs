/*
 * Keeps an undo and redo history of Memento snapshots, each holding an optimisation XML string.
 * The top of the undo stack is the current state, so undo needs two entries, and a new Insert
 * drops all redo history. UndoMemento and RedoMemento change both stacks on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.Konfig
{
    internal class Caretaker
    {
        private readonly Stack<Memento> iUndoStack;
        private readonly Stack<Memento> iRedoStack;
        
        public Caretaker()
        {
            iUndoStack = new Stack<Memento>();
            iRedoStack = new Stack<Memento>();
        }

        public Memento UndoMemento
        {
            get
            {
                // With A, B and C inserted, a read moves C to the redo stack and returns B; with
                // one entry left it throws.
                if (iUndoStack.Count() > 1)
                {
                    Memento prev = iUndoStack.Pop();
                    iRedoStack.Push(prev);
                    return iUndoStack.Peek();
                }

                throw new InvalidOperationException();
            }
        }

        public Memento RedoMemento
        {
            get
            {
                if (iRedoStack.Count() > 0)
                {
                    Memento memento = iRedoStack.Pop();
                    // The redone entry becomes the current state again, so a following undo sends
                    // it back to the redo stack.
                    iUndoStack.Push(memento);
                    return memento;
                }

                throw new InvalidOperationException();
            }
        }

        public void Insert(Memento aMemento)
        {
            Assert.Check(aMemento != null);

            iUndoStack.Push(aMemento);
            iRedoStack.Clear();
        }

        public void Clear()
        {
            iUndoStack.Clear();
            iRedoStack.Clear();
        }

        public bool UndoAllowed { get { return iUndoStack.Count() > 1; } }
        public bool RedoAllowed { get { return iRedoStack.Count() > 0; } }
        public bool Empty { get { return iUndoStack.Count == 0 && iRedoStack.Count == 0; } }
    }

    public class Memento
    {
        public Memento(string aOptimisationXml)
        {
            OptimisationXml = aOptimisationXml;
        }

        public string OptimisationXml { get; private set; }
    }
}
