using System.Collections.Generic;
using System.ComponentModel;

namespace Synevan.Utils
{
	/// <summary>
	/// Represents an undo/redo operation.
	/// </summary>
	public class Memento
	{

		/// <summary>
		/// Gets or sets the target container.
		/// </summary>
		/// <value>The target container.</value>
		public IUndoRedo TargetContainer { get; set; }

		/// <summary>
		/// Gets or sets the change information.
		/// </summary>
		/// <value>The change information.</value>
		public object ChangeInfo { get; set; }

		/// <summary>
		/// Gets the session.
		/// </summary>
		/// <value>The session.</value>
		public int Session { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="Memento"/> class.
		/// </summary>
		/// <param name="session">The session.</param>
		public Memento(int session)
		{
			Session = session;
		}
	}

	/// <summary>
	/// Provides undo/redo operations/persistence.
	/// </summary>
	public class UndoEngine
	{
		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public static event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The undo stack.
		/// </summary>
		private readonly Stack<Memento> UndoStack;

		/// <summary>
		/// The redo stack.
		/// </summary>
		private readonly Stack<Memento> RedoStack;

		/// <summary>
		/// The current session ID
		/// </summary>
		private int CurrentSessionID;

		/// <summary>
		/// Gets the undo operations.
		/// </summary>
		/// <value>The undo operations.</value>
		public int UndoOperations
		{
			get
			{
				return UndoStack.Count;
			}
		}

		/// <summary>
		/// Gets the redo operations.
		/// </summary>
		/// <value>The redo operations.</value>
		public int RedoOperations
		{
			get
			{
				return RedoStack.Count;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can undo.
		/// </summary>
		/// <value><c>true</c> if this instance can undo; otherwise, <c>false</c>.</value>
		public bool CanUndo
		{
			get
			{
				return UndoOperations > 0;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can redo.
		/// </summary>
		/// <value><c>true</c> if this instance can redo; otherwise, <c>false</c>.</value>
		public bool CanRedo
		{
			get
			{
				return RedoOperations > 0;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UndoEngine"/> class.
		/// </summary>
		public UndoEngine()
		{
			UndoStack = new Stack<Memento>();
			RedoStack = new Stack<Memento>();
		}

		/// <summary>
		/// Starts the session.
		/// </summary>
		public void StartSession()
		{
			// Mementos pushed until the next call share this id and are undone as one step.
			CurrentSessionID++;
		}

		/// <summary>
		/// Pushes the memento.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="changeInfo">The change information.</param>
		public void PushMemento(IUndoRedo target, object changeInfo)
		{
			UndoStack.Push(new Memento(CurrentSessionID) { TargetContainer = target, ChangeInfo = changeInfo });
			// A new change invalidates the redo history.
			RedoStack.Clear();
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("Undo"));
		}

		/// <summary>
		/// Undoes the operations.
		/// </summary>
		public IEnumerable<object> Undo()
		{
			var res = PerformUndo(true);

			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("Undo"));

			return res;
		}

		/// <summary>
		/// Subtract one undo level == subtracting memento(s) of the same session, without pushing them on the Redo stack, effectively making the undo un-repeatable.
		/// </summary>
		public IEnumerable<object> Rollback()
		{
			// No PropertyChanged is raised here, and the popped mementos are dropped.
			return PerformUndo(false);
		}

		private IEnumerable<object> PerformUndo(bool allowRedo)
		{
			var changed = new List<object>();
			// Undo takes every memento of the current session, newest first, so one call reverses
			// a whole group. If the top memento belongs to another session, as right after
			// StartSession with no push, nothing is undone.
			while (UndoStack.Count > 0 && UndoStack.Peek().Session == CurrentSessionID)
			{
				var memento = UndoStack.Pop();
				// Popping reverses the order, so the session's oldest memento ends on top of the
				// redo stack and Redo replays the group in its original order.
				if (allowRedo)
					RedoStack.Push(memento);
				memento.TargetContainer.Undo(memento.ChangeInfo);
				changed.Add(memento.ChangeInfo);
			}
			// Points the current session at the next group so the following Undo takes it. With an
			// empty stack the id is left unchanged.
			if (UndoStack.Count > 0)
				CurrentSessionID = UndoStack.Peek().Session;

			return changed;
		}

		/// <summary>
		/// Redoes the operations.
		/// </summary>
		public IEnumerable<object> Redo()
		{
			// Returns null here, while Undo on an empty stack returns an empty list.
			if (RedoStack.Count == 0)
				return null;

			var changed = new List<object>();
			var session = RedoStack.Peek().Session;
			while (RedoStack.Count > 0 && RedoStack.Peek().Session == session)
			{
				var memento = RedoStack.Pop();
				UndoStack.Push(memento);
				memento.TargetContainer.Redo(memento.ChangeInfo);
				changed.Add(memento.ChangeInfo);
			}
			// Later pushes made without StartSession join the redone session and are undone with
			// it.
			CurrentSessionID = session;

			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("Redo"));

			return changed;
		}
	}
}
