/*
 * Base class for measurement interactors. It implements the Interactor callbacks and forwards each
 * one to BaseInteractor when one is set and ProvideBaseInteractor is true. It then calls an
 * overridable Internal hook that does nothing by default. Mouse move runs in the other order: the
 * hook runs first, and its return value decides whether BaseInteractor also sees the move. Between
 * press and release it tracks the last cursor position and the total per-axis travel in
 * MouseDistance, which subclasses read to tell a click from a drag.
 */
using arivis.eve.model;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenlelio.Micro.EvtaLix.CalleVo
{
    using arivis.eve;
    using Zenlelio.Micro.Imaging3D;

    internal class MeasurableInteractor : Interactor
    {
        #region Private Fields

        /// <summary>
        /// Last cursor position seen. It starts at (0, 0), so a move before any press is measured
        /// from the origin.
        /// </summary>
        private Point mouseLoc;

        #endregion

        #region Public Constructors

        public MeasurableInteractor(EveModel model, EveController controller, MeasurableCollection measurableCollection)
        {
            Model = model;
            Controller = controller;
            MeasurableCollection = measurableCollection;
        }

        #endregion

        #region Public Properties

        public Interactor BaseInteractor { get; set; }

        public Boolean ProvideBaseInteractor { get; set; }

        #endregion

        #region Protected Properties

        protected EveController Controller { get; set; }

        protected MeasurableCollection MeasurableCollection { get; set; }

        protected EveModel Model { get; set; }

        /// <summary>
        /// Sum of the absolute X and Y steps since the last press, reset to zero on each press. For
        /// example, moves of (3, -1) then (-2, 4) give (5, 5).
        /// </summary>
        protected Point MouseDistance { get; set; }

        #endregion

        #region Void Interctor.disengage()

        void Interactor.disengage(Boolean rerender)
        {
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.disengage(rerender);
        }

        #endregion

        #region Void Interactor.handleKeyDown(Keys key)

        void Interactor.handleKeyDown(Keys key)
        {
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.handleKeyDown(key);

            InternalKeyDown(key);
        }

        #endregion

        #region Void Interactor.handleKeyUp(Keys key)

        void Interactor.handleKeyUp(Keys key)
        {
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.handleKeyUp(key);

            InternalKeyUp(key);
        }

        #endregion

        #region Void Interactor.handleMouseDown(Point location, MouseButtons button)

        void Interactor.handleMouseDown(Point location, MouseButtons button)
        {
            // Forwarding happens before the reset and the hook, so the base interactor sees the
            // press first.
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.handleMouseDown(location, button);

            mouseLoc = location;
            MouseDistance = new Point(0, 0);

            InternalMouseDown(location, button);
        }

        #endregion

        #region Void Interactor.handleMouseMove(Point newLoc)

        void Interactor.handleMouseMove(Point newLoc)
        {
            Point mouseDelta = new Point(newLoc.X - mouseLoc.X, newLoc.Y - mouseLoc.Y);
            MouseDistance += new Size(Math.Abs(mouseDelta.X), Math.Abs(mouseDelta.Y));
            mouseLoc = newLoc;

            // A false return from the hook keeps the move from reaching BaseInteractor. The travel
            // counters are updated either way.
            Boolean processBaseInteractor = InternalMouseMove(newLoc, mouseDelta);
            if (BaseInteractor != null && processBaseInteractor && ProvideBaseInteractor)
                BaseInteractor.handleMouseMove(newLoc);
        }
        #endregion

        #region Void Interactor.handleMouseUp(Point location, MouseButtons button)

        void Interactor.handleMouseUp(Point location, MouseButtons button)
        {
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.handleMouseUp(location, button);

            InternalMouseUp(location, button);
        }

        #endregion

        #region Void Interactor.handleMouseWheel(float delta, Point location)

        void Interactor.handleMouseWheel(float delta, Point location)
        {
            if (BaseInteractor != null && ProvideBaseInteractor)
                BaseInteractor.handleMouseWheel(delta, location);

            // The hook receives only the wheel delta, not the location.
            InternalMouseWheel(delta);
        }

        #endregion

        #region Internal Methods

        internal virtual void InternalKeyDown(Keys key) 
        {
            return;
        }

        internal virtual void InternalKeyUp(Keys key) 
        {
            return;
        }

        internal virtual void InternalMouseDown(Point location, MouseButtons button)
        {
            return;
        }

        internal virtual Boolean InternalMouseMove(Point newLoc, Point mouseDelta)
        {
            // Returning true by default lets every move reach BaseInteractor.
            return true;
        }

        internal virtual void InternalMouseUp(Point location, MouseButtons button)
        {
            return;
        }

        internal virtual void InternalMouseWheel(float delta) 
        {
            return;
        }

        /// <summary>
        /// Double clicks are neither forwarded to BaseInteractor nor passed to a hook.
        /// </summary>
        void Interactor.handleMouseDoubleClick(Point location, MouseButtons button)
        {
            return;
        }
        #endregion

    }
}
