/*
 * Base for screen controllers: each keeps the settings, its view and the shared data, starts with
 * its view hidden, shows it on OnEnter and hides it on OnExit. Transitions are not performed here;
 * they are raised through a static event that the state manager subscribes to.
 */
using System;
using UnityEngine;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Sinks.Unity3D;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;

namespace VRC.PackageManagement.FSM
{
    [System.Serializable]
    public class StateControllerBase
    {
        public static event Action<StateManager.State> OnTransitionRequest;

        protected StateViewBase view;
        protected Core.Settings settings;
        protected StateManager.SharedData data;

        public StateControllerBase(Core.Settings settings,  StateViewBase view, StateManager.SharedData data)
        {
            this.settings = settings;
            this.view = view;
            this.data = data;
            this.view.Show(false);
        }

        public virtual void OnEnter()
        {
            view.Show(true);
        }

        public virtual void OnExit()
        {
            view.Show(false);
        }


        internal void ShowCurtain(bool value)
        {
            Controllers.Persistent.Curtain.Show(value);
        }

        protected virtual void TransitionTo(StateManager.State target)
        {
            // With no subscriber, a transition request does nothing.
            OnTransitionRequest?.Invoke(target);
        }
    }
}
