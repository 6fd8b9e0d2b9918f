/*
 * Implements the engine's interactor interface itself and forwards keyboard and mouse input to a
 * current interactor that can differ from the user-chosen active one. Ctrl switches temporarily to
 * zoom, Shift to panning, and Ctrl+Shift to rotation. A middle-button drag switches to the
 * first-person (FPS) interactor, and releasing the keys or the button restores the active
 * interactor. The shared flags mouseDown, controlDown and shiftDown, together with lastMouseLoc,
 * drive UpdateTemporaryState. That method disengages the outgoing interactor and, when a button is
 * held, replays a left press on the incoming one so a drag continues. The cursor follows the
 * current interactor through UpdateCursor, and the five custom cursors loaded in the constructor
 * are released in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using arivis.eve;
using arivis.eve.model;
using Zenlelio.Micro.EvtaLix.Properties;
using Cursor = System.Windows.Forms.Cursor;
using EveInteractor = arivis.eve.Interactor;


namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    internal sealed class InteractorWrapper : EveInteractor, IDisposable
    {

        #region Fields

        private readonly EveController controller;
        private readonly EveModel model;

        /// <summary>
        /// The interactor chosen by the user, restored whenever no temporary override applies.
        /// </summary>
        private EveInteractor activeInteractor;
        private bool controlDown;
        private Cursor crosshairCursor;
        /// <summary>
        /// The interactor actually receiving input; it differs from activeInteractor during a
        /// modifier-key override or a middle-button drag.
        /// </summary>
        private EveInteractor currentInteractor;
        private Cursor flyCursor;
        /// <summary>
        /// The press position replayed on the incoming interactor when a modifier changes mid-drag.
        /// </summary>
        private Point lastMouseLoc;
        private bool mouseDown;
        private Cursor panCursor;
        private Cursor rotateCursor;
        private bool shiftDown;

        /// <summary>
        /// Prevents a new ActiveInteractor from replacing a modifier override, and makes rotation
        /// show its custom cursor instead of an arrow.
        /// </summary>
        private bool isTemporaryInteractorActive;

        private Cursor zoomCursor;
        #endregion


        #region Constructors

        /// <summary>
        /// currentInteractor stays null until ActiveInteractor is first assigned.
        /// </summary>
        public InteractorWrapper(EveController controller, EveModel model)
        {
            this.model = model;
            this.controller = controller;

            isTemporaryInteractorActive = false;
            LoadCursors();
        }

        #endregion


        #region Properties

        public EveInteractor ActiveInteractor
        {
            get { return activeInteractor; }
            // While an override is active, the new choice is only stored; it takes effect when the
            // modifiers are released and UpdateTemporaryState restores activeInteractor.
            set
            {
                activeInteractor = value;
                if (!isTemporaryInteractorActive)
                {
                    currentInteractor = activeInteractor;
                }
                UpdateCursor();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only the five custom cursors are owned here; the stock Cursors.Arrow and Cursors.Cross
        /// returned by GetCursor are not disposed.
        /// </summary>
        public void Dispose()
        {
            if (zoomCursor != null)
            {
                zoomCursor.Dispose();
            }
            if (panCursor != null)
            {
                panCursor.Dispose();
            }
            if (flyCursor != null)
            {
                flyCursor.Dispose();
            }
            if (rotateCursor != null)
            {
                rotateCursor.Dispose();
            }
            if (crosshairCursor != null)
            {
                crosshairCursor.Dispose();
            }
        }


        void EveInteractor.disengage(bool rerender)
        {
            Disengage(rerender);
        }


        /// <summary>
        /// Does nothing without an active interactor. Otherwise it disengages the current
        /// interactor without rerendering, then the active one with the requested flag, and drops
        /// any override.
        /// </summary>
        public void Disengage(bool rerender)
        {
            if (ActiveInteractor != null)
            {
                currentInteractor.disengage(false);
                ActiveInteractor.disengage(rerender);
                currentInteractor = activeInteractor;
                isTemporaryInteractorActive = false;
                UpdateCursor();
            }
        }


        void EveInteractor.handleKeyDown(Keys key)
        {
            // Alt clears mouseDown and disengages the current interactor with a rerender, and is
            // not forwarded. A later release is then ignored by handleMouseUp.
            if (key == Keys.Menu)
            {
                //to avoid walking mode
                mouseDown = false;
                currentInteractor.disengage(true);
            }
            else
            {
                switch (key)
                {
                    // Modifier flags are set only when not flying, so Ctrl and Shift never
                    // override the FPS interactor.
                    case Keys.ControlKey:
                    case Keys.Control:
                        if (currentInteractor != model.Interactors.FPSInteractor)
                            controlDown = true;
                        break;
                    case Keys.ShiftKey:
                    case Keys.Shift:
                        if (currentInteractor != model.Interactors.FPSInteractor)
                            shiftDown = true;
                        break;
                }


                if (currentInteractor != model.Interactors.FPSInteractor)
                {
                    UpdateTemporaryState();
                }

                // The key is forwarded after any switch, so the newly selected interactor receives
                // it.
                if (currentInteractor != null)
                {
                    currentInteractor.handleKeyDown(key);
                }

                if (currentInteractor == model.Interactors.FPSInteractor)
                {
                    //to refresh the screen while walking in the viewer
                    model.RaiseModelChanges(EveModelChanges.RENDER_SETTINGS);
                }
            }
        }


        void EveInteractor.handleKeyUp(Keys key)
        {
            // Flags are cleared even while flying, so a modifier released during flight cannot
            // stay latched.
            switch (key)
            {
                case Keys.ControlKey:
                case Keys.Control:
                    controlDown = false;
                    break;
                case Keys.ShiftKey:
                case Keys.Shift:
                    shiftDown = false;

                    break;
            }

            // Releasing one of two modifiers changes the override. For example, letting go of
            // Shift while holding Ctrl+Shift moves from rotation to zoom.
            if (currentInteractor != model.Interactors.FPSInteractor)
            {
                UpdateTemporaryState();
            }

            if (currentInteractor != null)
            {
                currentInteractor.handleKeyUp(key);
            }
        }


        void EveInteractor.handleMouseDown(Point location, MouseButtons button)
        {
            mouseDown = true;
            lastMouseLoc = location;

            // The active interactor is left untouched, so release can restore it. The FPS
            // interactor receives the press as a left button.
            if (button == MouseButtons.Middle)
            {
                // save interactor to properly restore on left mouse up
                currentInteractor = model.Interactors.FPSInteractor;
                UpdateCursor();
                // trigger interaction as if left mouse button was pressed
                currentInteractor.handleMouseDown(location, MouseButtons.Left);
            }
            else if (currentInteractor != null)
            {
                currentInteractor.handleMouseDown(location, button);
            }
        }


        void EveInteractor.handleMouseMove(Point newLoc)
        {
            // Moves are dropped unless a button is held, except for an FPS interactor, which is
            // checked by type and receives every move.
            if (!mouseDown && !(currentInteractor is arivis.eve.FPSInteractor))
            {
                return;
            }

            if (currentInteractor != null)
            {
                currentInteractor.handleMouseMove(newLoc);

                // While editing measurements the cursor is recomputed on each move: a crosshair
                // over a selectable item, otherwise the usual cursor.
                var measurableInteractor = currentInteractor as EditMeasurableInteractor;
                if (measurableInteractor != null)
                {
                    var cursor = measurableInteractor.IsHoveringOverSelectable ? crosshairCursor : GetCursor();
                    controller.setCursor(cursor);
                }
            }

            lastMouseLoc = newLoc;
        }


        void EveInteractor.handleMouseUp(Point location, MouseButtons button)
        {
            // A release without a recorded press is ignored, for example after Alt cleared
            // mouseDown; a middle release still ends flying.
            if (!mouseDown)
            {
                if (button == MouseButtons.Middle)
                {
                    currentInteractor = activeInteractor;
                    UpdateCursor();
                }

                return;
            }
            mouseDown = false;
            lastMouseLoc = location;

            // The FPS interactor gets a left release so its press and release pair up, and then
            // the active interactor is restored.
            if (button == MouseButtons.Middle)
            {
                // trigger interaction as if left mouse button was released
                currentInteractor.handleMouseUp(location, MouseButtons.Left);
                // restore interactor
                currentInteractor = activeInteractor;
                UpdateCursor();
            }
            else if (currentInteractor != null)
            {
                currentInteractor.handleMouseUp(location, button);
            }
        }

        /// <summary>
        /// Double clicks are swallowed and never reach any interactor.
        /// </summary>
        void EveInteractor.handleMouseDoubleClick(Point location, MouseButtons button)
        {
        }


        void EveInteractor.handleMouseWheel(float delta, Point location)
        {
            if (currentInteractor != null)
            {
                currentInteractor.handleMouseWheel(delta, location);
            }
        }


        [Zenlelio.Micro.Reflection.NotNull]
        private Cursor GetCursor()
        {
            Cursor newCursor;

            if (currentInteractor == model.Interactors.RotationInteractor)
            {
                newCursor = isTemporaryInteractorActive ? rotateCursor : Cursors.Arrow;
            }
            else if (currentInteractor == model.Interactors.ZoomInteractor)
            {
                newCursor = zoomCursor;
            }
            else if (currentInteractor == model.Interactors.PanningInteractor)
            {
                newCursor = panCursor;
            }
            else if (currentInteractor == model.Interactors.FPSInteractor)
            {
                newCursor = flyCursor;
            }
            else
            {
                newCursor = Cursors.Cross;
            }

            return newCursor;
        }

        private void LoadCursors()
        {
            zoomCursor = CursorHelper.CreateCursor(Resources.Zoom);
            panCursor = CursorHelper.CreateCursor(Resources.Pan);
            flyCursor = CursorHelper.CreateCursor(Resources.Fly);
            rotateCursor = CursorHelper.CreateCursor(Resources.Rotate);
            crosshairCursor = CursorHelper.CreateCursor(Resources.Crosshair);
        }

        private void UpdateCursor()
        {
            controller.setCursor(GetCursor());
        }


        /// <summary>
        /// Priority is Ctrl+Shift for rotation, then Ctrl for zoom, then Shift for panning, else a
        /// restore of the active interactor. It runs on every key event while not flying, so a held
        /// button re-sends the press even when the interactor does not change. For example,
        /// dragging with the active interactor and pressing Ctrl disengages it, and the zoom
        /// interactor then gets a left press at lastMouseLoc.
        /// </summary>
        private void UpdateTemporaryState()
        {
            if (controlDown && shiftDown)
            {
                if (currentInteractor != model.Interactors.RotationInteractor)
                {
                    currentInteractor.disengage(false);
                    currentInteractor = model.Interactors.RotationInteractor;
                }
                if (mouseDown)
                {
                    currentInteractor.handleMouseDown(lastMouseLoc, MouseButtons.Left);
                }
                isTemporaryInteractorActive = true;
            }
            else if (controlDown)
            {
                if (currentInteractor != model.Interactors.ZoomInteractor)
                {
                    currentInteractor.disengage(false);
                    currentInteractor = model.Interactors.ZoomInteractor;
                }
                if (mouseDown)
                {
                    currentInteractor.handleMouseDown(lastMouseLoc, MouseButtons.Left);
                }
                isTemporaryInteractorActive = true;
            }
            else if (shiftDown)
            {
                if (currentInteractor != model.Interactors.PanningInteractor)
                {
                    currentInteractor.disengage(false);
                    currentInteractor = model.Interactors.PanningInteractor;
                }
                if (mouseDown)
                {
                    currentInteractor.handleMouseDown(lastMouseLoc, MouseButtons.Left);
                }
                isTemporaryInteractorActive = true;
            }
            else
            {
                if (currentInteractor != activeInteractor)
                {
                    currentInteractor.disengage(false);
                    currentInteractor = activeInteractor;
                }

                currentInteractor = activeInteractor;
                // The restored interactor receives a press or a release that matches the current
                // button state, so it never waits for a release that already happened.
                if (mouseDown)
                {
                    currentInteractor.handleMouseDown(lastMouseLoc, MouseButtons.Left);
                }
                else
                {
                    currentInteractor.handleMouseUp(lastMouseLoc, MouseButtons.Left);
                }
                isTemporaryInteractorActive = false;
            }

            UpdateCursor();
        }
        #endregion
    }
}
