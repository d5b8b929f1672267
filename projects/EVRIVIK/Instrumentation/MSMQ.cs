/*
 * Wraps a System.Messaging queue that sends payloads with an XML formatter and hands received
 * payloads to one callback. BeginReading subscribes to ReceiveCompleted and starts an asynchronous
 * receive; each completion runs NotificationHandler, whose outer finally starts the next receive.
 * Delivery needs three things: a recipient must be set, monitoring must not be suspended, and a
 * one-slot semaphore lets only one handler through at a time. Dispose and the re-arm share a lock,
 * so no receive starts on a disposed queue.
 */
using EVRIVIK.Common;
using System;
using System.Messaging;
using System.Threading;

namespace EVRIVIK.Instrumentation {

    public class MSMQ : MSMQ<string> {
        public MSMQ(String connectionString) : base(connectionString) { }
    }

    /// <summary>
    ///   MessageQueue implementation that support async "push" notifications.
    ///   
    ///   When notification is requested, a BeginReceive is invoked and delegate
    ///   is hooked - upon reception of a message, delegate is fired and next
    ///   begin receive is re-initiated. This gives you the notification on
    ///   message arrival.
    /// </summary>
    public class MSMQ<TPayload> : IDisposable where TPayload : class {

        private MessageQueue m_msmq;

        private Action<TPayload> m_NotificationRecipient;

        private bool m_Async;

        private object m_NotificationLock = new object();


        public MSMQ(String connectionString) {
            var q = new MessageQueue(connectionString);
            // The formatter lists TPayload as the only body type, so Body in ReadNotification
            // deserializes to it.
            q.Formatter = new XmlMessageFormatter(new Type[] { typeof(TPayload) });

            m_msmq = q;
        }

        public void Dispose() {
            lock (m_NotificationLock) {
                if (m_msmq != null) {
                    m_msmq.ReceiveCompleted -= NotificationHandler;
                    m_msmq.Dispose();
                    m_msmq = null;
                }
            }
        }

        /// <summary>
        /// Does nothing after Dispose. TimeBeforeExpiring is in minutes: 30 sets TimeToBeReceived
        /// to 30 minutes, while 0 or less leaves the queue default.
        /// </summary>
        public void Post(Func<Payload> payloadHandler) {
            if (m_msmq == null)
                return;


            Payload msg = payloadHandler();

            using (Message m = new Message(msg.Data)) {
                m.Label = msg.Label;
                if (msg.TimeBeforeExpiring > 0) {
                    m.TimeToBeReceived = TimeSpan.FromMinutes(msg.TimeBeforeExpiring);
                }
                m_msmq.Send(m);
            }
        }

        /// <summary>
        /// Each call adds one more ReceiveCompleted subscription and starts one more receive.
        /// </summary>
        public void BeginReading() {
            m_msmq.ReceiveCompleted += NotificationHandler;
            m_msmq.BeginReceive();
        }

        public void SetupNotificationMonitoring(Action<TPayload> notificationHandler, bool beginMonitoring = false, bool async = false) {
            lock (m_NotificationLock) {
                m_NotificationRecipient = notificationHandler;
            }

            // m_Async is written outside the lock and takes effect on the next message handled.
            this.m_Async = async;

            if (beginMonitoring) {
                ResumeNotificationMonitoring();
            }
        }

        InstrumentedSemaphore m_HoldSemaphore = new InstrumentedSemaphore(1, 1);
        /// <summary>
        /// Created unsignaled, so monitoring starts suspended until ResumeNotificationMonitoring is
        /// called or beginMonitoring is true.
        /// </summary>
        ManualResetEvent m_evtActiveEvent = new ManualResetEvent(false);

        /// <summary>
        /// Public so outside code can take the same slot to hold off handling; every successful
        /// enter must be matched by ReleaseNotificationHandlerHold.
        /// </summary>
        public bool EnterNotificationHandler() => m_HoldSemaphore.Wait(Timeout.Infinite);

        public void ReleaseNotificationHandlerHold() => m_HoldSemaphore.Release();

        public bool IsNotificationMonitoringSuspended() => m_evtActiveEvent.WaitOne(0) == false;

        public void SuspendNotificationMonitoring() => m_evtActiveEvent.Reset();

        public void ResumeNotificationMonitoring() => m_evtActiveEvent.Set();

        public bool IsNotificationMonitoringEnabled() {
            lock (m_NotificationLock) {
                return m_NotificationRecipient != null;
            }
        }

        void NotificationHandler(object sender, ReceiveCompletedEventArgs e) {

            try {

                // BeginReceive has already taken the message off the queue, so returning here or
                // when suspended drops it; the outer finally still starts the next receive.
                if (IsNotificationMonitoringEnabled() == false)
                    return;

                if (EnterNotificationHandler() == false)
                    return;

                try {

                    if (IsNotificationMonitoringSuspended())
                        return;


                    var msg = ReadNotification(e.Message);

                    // In async mode the callback runs on a linked thread and the semaphore is
                    // released at once, so async callbacks can overlap.
                    if (m_Async) {
                        Singleton<ThreadInstrumentation>.Instance.StartLinkedThread(ExecuteNotification, msg);
                        return;
                    }

                    ExecuteNotification(msg);


                } finally {
                    ReleaseNotificationHandlerHold();
                }
            } finally {
                // Re-arming stops once Dispose has cleared m_msmq under the same lock.
                lock (m_NotificationLock) {
                    if (m_msmq != null)
                        m_msmq.BeginReceive();
                }
            }
        }

        /// <summary>
        /// Takes object so it matches the thread start signature used in async mode.
        /// </summary>
        private void ExecuteNotification(object obj) {
            m_NotificationRecipient(obj as TPayload);
        }

        TPayload ReadNotification(Message msg) {
            return msg.Body as TPayload;
        }


        public class Payload {
            public TPayload Data { get; set; }
            public String Label { get; set; }

            /// <summary>
            /// Minutes before the message expires; 0 sets no limit.
            /// </summary>
            public int TimeBeforeExpiring { get; set; } = 0;
        }
    }

    public class ServiceClient<T> : ObjectScope<T> {

        /// <summary>
        /// Needs T to have a public parameterless constructor, since
        /// Activator.CreateInstance&lt;T&gt; throws otherwise.
        /// </summary>
        public ServiceClient() : base(Activator.CreateInstance<T>()) { }

        public ServiceClient(T obj) : base(obj) { }

        protected T Object => default(T);

        public T Service => m_Object;
    }
}
