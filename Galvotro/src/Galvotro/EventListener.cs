/*
 * Keeps Outlook-side shutdown work tied to the lifetime of Outlook's windows. Every explorer and
 * inspector window gets a sink object hooked to its Close event, and each sink hands the close
 * back to the listener. The listener unhooks that sink and forgets it. For inspectors, it first
 * deletes three named command bars. When the last sink is removed, the listener stops watching for
 * new windows, drops its Outlook references, forces a garbage collection and then calls the
 * shutdown delegate passed to its constructor.
 */
using System;
using Extensibility;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Win32;
using System.Resources;
using Redemption;
using Meldedex.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;

namespace Galvotro
{
    public class ExplorerSink
    {
        /// <summary>
        /// Set to null by EventListener.Explorer_Close once the close has been handled.
        /// </summary>
        public Outlook.Explorer explorer;
        EventListener listener;
        public ExplorerSink(Outlook.Explorer explorer, EventListener listener)
        {
            this.explorer = explorer;
            this.listener = listener;
        }
        public void Explorer_Close()
        {
            listener.Explorer_Close(this);
        }

    }

    public class InspectorSink
    {
        /// <summary>
        /// Set to null by EventListener.Inspector_Close once the close has been handled.
        /// </summary>
        public Outlook.Inspector inspector;
        EventListener listener;
        public InspectorSink(Outlook.Inspector inspector, EventListener listener)
        {
            this.inspector = inspector;
            this.listener = listener;
        }
        public void Inspector_Close()
        {
            listener.Inspector_Close(this);
        }
        /// <summary>
        /// Looks the bar up by name on this inspector and deletes it if found; any exception from
        /// the lookup or the delete is swallowed, so the close handling goes on.
        /// </summary>
        public void DeleteToolbar(string name)
        {
            try
            {
                Office.CommandBar theBar = inspector.CommandBars[name];
                if (theBar != null)
                {
                    theBar.Delete();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public class EventListener
    {

        // Variables used to handle shutdown.
        Outlook.Application application;
        Outlook.Explorers explorers;
        Outlook.Inspectors inspectors;
        /// <summary>
        /// Holds every live sink, which keeps each sink and its Close handler referenced while its
        /// window is open; the count reaching zero is what triggers shutdown.
        /// </summary>
        System.Collections.ArrayList eventSinks;
        
        // First we create a definition that matches the signature of the method we want to call for shutdown processing;
        public delegate void Shutdown();
        
        // Next we instantiate a delegate of that type.
        Shutdown shutdownHandlerDelegate;

        /// <summary>
        /// The Application must already have its windows open or arriving; sinks are built right
        /// here, before the constructor returns.
        /// </summary>
        public EventListener(Outlook.Application application, Shutdown shutdownHandler)
        {
            this.application = application;
            this.shutdownHandlerDelegate = shutdownHandler;
            explorers = application.Explorers;
            inspectors = application.Inspectors;
            eventSinks = new System.Collections.ArrayList();

            // every window open now gets a sink, and every window opened later gets one from the
            // NewExplorer/NewInspector events
            foreach (Outlook.Explorer explorer in explorers)
            {
                AddExplorerSink(explorer);
            }
            foreach (Outlook.Inspector inspector in inspectors)
            {
                AddInspectorSink(inspector);
            }
            // Subscribed only after the existing windows are enumerated, and removed again in
            // RemoveSink.
            explorers.NewExplorer += new Outlook.ExplorersEvents_NewExplorerEventHandler(AddExplorerSink);
            inspectors.NewInspector += new Outlook.InspectorsEvents_NewInspectorEventHandler(AddInspectorSink);
        }

        private void AddExplorerSink(Outlook.Explorer explorer)
        {
            // The sink, not the listener, is the Close handler target, so each window's close
            // identifies its own sink.
            ExplorerSink sink = new ExplorerSink(explorer, this);
            ((Outlook.ExplorerEvents_10_Event)explorer).Close += new Outlook.ExplorerEvents_10_CloseEventHandler(sink.Explorer_Close);
            eventSinks.Add(sink);
        }

        private void AddInspectorSink(Outlook.Inspector inspector)
        {
            InspectorSink sink = new InspectorSink(inspector, this);
            ((Outlook.InspectorEvents_10_Event)inspector).Close += new Outlook.InspectorEvents_10_CloseEventHandler(sink.Inspector_Close);
            eventSinks.Add(sink);
        }

        public void Explorer_Close(ExplorerSink sink)
        {
            Connect.logMessage("EventListener.Explorer_Close");
            // A new delegate over the same sink and method compares equal to the one added in
            // AddExplorerSink, so this removes that subscription.
            try
            {
                ((Outlook.ExplorerEvents_10_Event)sink.explorer).Close -= new Outlook.ExplorerEvents_10_CloseEventHandler(sink.Explorer_Close);
            }
            catch (Exception ex)
            {
                Connect.logMessage("EventListener.Explorer_Close: " + ex);
            }
            sink.explorer = null;
            RemoveSink(sink);
        }

        public void Inspector_Close(InspectorSink sink)
        {
            Connect.logMessage("EventListener.Inspector_Close");
            // Toolbars are removed while the inspector reference is still set, before it is
            // nulled.
            sink.DeleteToolbar(PostTypeToolbar.ItemName);
            sink.DeleteToolbar(PostTaskToolbar.ItemName);
            sink.DeleteToolbar(TaskToolbar.ItemName);
            try
            {
                ((Outlook.InspectorEvents_10_Event)sink.inspector).Close -= new Outlook.InspectorEvents_10_CloseEventHandler(sink.Inspector_Close);
            }
            catch (Exception ex)
            {
                Connect.logMessage("EventListener.Inspector_Close: " + ex);
            }
            sink.inspector = null;
            RemoveSink(sink);
        }

        // Drops the sink; once the last window is gone, stops watching for new ones and shuts down.
        private void RemoveSink(object sink)
        {
            eventSinks.Remove(sink);
            // Explorers and inspectors share one list: with one explorer and one inspector open,
            // closing the inspector leaves a count of 1, and only closing the explorer as well
            // brings it to 0.
            if (eventSinks.Count == 0)
            {
                explorers.NewExplorer -= new Outlook.ExplorersEvents_NewExplorerEventHandler(AddExplorerSink);
                inspectors.NewInspector -= new Outlook.InspectorsEvents_NewInspectorEventHandler(AddInspectorSink);
                HandleShutdown();
            }
        }

        private void HandleShutdown() {
            Connect.logMessage("EventListener.HandleShutdown being called");
            application = null;
            explorers = null;
            inspectors = null;
            eventSinks.Clear();
            eventSinks = null;
            
            // References were nulled just above, so this collection and the wait let unreferenced
            // runtime wrappers be finalized before the shutdown handler runs.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            shutdownHandlerDelegate();
        }
    }

}
