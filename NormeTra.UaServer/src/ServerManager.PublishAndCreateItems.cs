/*
 * Handles the subscription-related OPC UA services: DeleteSubscriptions, TransferSubscriptions and
 * Republish run synchronously, while Publish and CreateMonitoredItems run as asynchronous begin
 * and end pairs. Each service validates the request header into a RequestContext, hands the work
 * to SubscriptionManager, RootNodeManager or the node managers, and answers through
 * OnRequestComplete or OnRequestError, or their async counterparts. Publish keeps the session's
 * CurrentPublishRequestsInQueue diagnostic in step: BeginPublish raises it, and whichever method
 * completes the request lowers it. CreateMonitoredItems shares one
 * CreateMonitoredItemsAsyncRequestData object, used both as callback data and as the lock, with
 * the completion callbacks, and EndCreateMonitoredItems runs once OperationComplete reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NormeTra.UaBase;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{
	public partial class ServerManager : SessionServerBase,
		IServerMethods,
		IServerConfigurationMethods,
		ITraceObjectMethods
	{
		#region Overridden ServiceSet Methods

		/// <summary>
		/// Asks SubscriptionManager to delete the listed subscriptions and returns one status per
		/// id, plus diagnostics derived from those statuses.
		/// </summary>
		public override ResponseHeader DeleteSubscriptions(
			RequestHeader           requestHeader,
			UInt32Collection        subscriptionIds,
			out StatusCodeCollection results,
			out DiagnosticInfoCollection diagnosticInfos)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.DeleteSubscriptions");
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionIds={0}", new Variant(subscriptionIds)); }
			// The out parameters are assigned first because the catch block also returns, and C#
			// requires them to be set on every return path.
			results = null;
			diagnosticInfos = null;

			// validate request.
			var context = ValidateRequest(requestHeader, null, ServiceType.DeleteSubscriptions);
			// ValidateRequest stays outside the try because the catch needs its context for
			// OnRequestError, so a header validation failure propagates to the caller instead.
			try
			{
				// A null or empty id list is thrown as BadNothingToDo inside the try, so
				// OnRequestError turns it into the response's service result rather than an
				// exception.
				if (subscriptionIds == null || subscriptionIds.Count == 0)
				{
					throw new StatusException(StatusCodes.BadNothingToDo);
				}

				this.SubscriptionManager.DeleteSubscriptions(context, subscriptionIds, out results);

				diagnosticInfos = UpdateDiagnostics(context, results);

				// complete processing of request.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				return OnRequestError(context, e);
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.DeleteSubscriptions");
			}
		}

		/// <summary>
		/// Hands the transfer of the listed subscriptions to SubscriptionManager and passes
		/// sendInitialValues through unchanged; diagnostics are produced here rather than by
		/// UpdateDiagnostics.
		/// </summary>
		public override ResponseHeader TransferSubscriptions(
			RequestHeader              requestHeader,
			UInt32Collection           subscriptionIds,
			bool                       sendInitialValues,
			out TransferResultCollection results,
			out DiagnosticInfoCollection diagnosticInfos)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.TransferSubscriptions");
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionIds={0}", new Variant(subscriptionIds));
			results = null;
			diagnosticInfos = null;

			// validate request.
			var context = ValidateRequest(requestHeader, null, ServiceType.TransferSubscriptions);
			try
			{
				if (subscriptionIds == null || subscriptionIds.Count == 0)
				{
					throw new StatusException(StatusCodes.BadNothingToDo);
				}

				this.SubscriptionManager.TransferSubscriptions(context, subscriptionIds, sendInitialValues, out results);

				// check if any diagnostics need to be returned.
				bool returnDiagnostics = false;

				// The first pass only looks for any non-Good result, so a fully successful
				// transfer leaves diagnosticInfos null and allocates no list.
				for (int ii = 0; ii < results.Count; ii++)
				{
					if (results[ii].StatusCode != StatusCodes.Good)
					{
						returnDiagnostics = true;
						break;
					}
				}

				// create diagnostics.
				if (returnDiagnostics && (context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
				{
					// Diagnostics are built only if some result failed and the client's
					// DiagnosticsMasks asks for operation-level information; the list runs
					// parallel to results, e.g. results [Good, Bad] give [null, diagnostic].
					diagnosticInfos = new DiagnosticInfoCollection();

					for (int ii = 0; ii < results.Count; ii++)
					{
						// Adding null first makes index ii valid for the assignment below and
						// keeps Good entries empty.
						diagnosticInfos.Add(null);

						if (results[ii].StatusCode != StatusCodes.Good)
						{
							diagnosticInfos[ii] = CreateDiagnostics(context, results[ii].StatusCode);
						}
					}
				}

				// complete processing of request.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				return OnRequestError(context, e);
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.TransferSubscriptions");
			}
		}

		/// <summary>
		/// Returns the notification message that SubscriptionManager finds for this subscription
		/// and sequence number; if that call throws, notificationMessage stays null and the error
		/// goes through OnRequestError.
		/// </summary>
		public override ResponseHeader Republish(
			RequestHeader              requestHeader,
			UInt32                     subscriptionId,
			UInt32                     retransmitSequenceNumber,
			out NotificationMessage    notificationMessage)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.Republish");
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", subscriptionId); }
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("RetransmitSequenceNumber={0}", retransmitSequenceNumber); }
			notificationMessage = null;

			// validate request.
			var context = ValidateRequest(requestHeader, null, ServiceType.Republish);
			try
			{
				notificationMessage = this.SubscriptionManager.Republish(context, subscriptionId, retransmitSequenceNumber);

				// complete processing of request.
				return OnRequestComplete(context);
			}
			catch (Exception e)
			{
				return OnRequestError(context, e);
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.Republish");
			}
		}
		#endregion

		#region Invocation of Asynchronous Request (internal implementation)
		/// <summary>
		/// Raises CurrentPublishRequestsInQueue under the session's DiagnosticsLock, then hands the
		/// request to SubscriptionManager.Publish. A non-null return means the request completed at
		/// once, so the counter is lowered again and the response is sent here. A null return
		/// leaves the request counted, and EndPublish later lowers the counter and completes it.
		/// ValidateRequest runs before the try, so a header failure leaves the counter untouched.
		/// </summary>
		private void BeginPublish(IEndpointIncomingRequest incoming)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginPublish");

			// get the request.
			var request = (PublishRequest)incoming.Request;

			// validate the request header.
			var context = ValidateRequest(request.RequestHeader, incoming, ServiceType.Publish);
			var session = context.Session;

			try
			{
				// A context without a session skips the counter but still publishes.
				if (session != null)
				{
					lock (session.DiagnosticsLock)
					{
						session.SessionDiagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue++;
					}
				}

				if (SubscriptionManager.Publish(context, request.SubscriptionAcknowledgements, incoming) != null)
				{
					if (session != null)
					{
						lock (session.DiagnosticsLock)
						{
							session.SessionDiagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue--;
						}
					}

					OnAsyncRequestComplete(context, incoming, false); // always async case.
				}
			}
			catch (Exception e)
			{
				// Undoes the increment made above, so a failed Publish does not stay counted as
				// queued.
				if (session != null)
				{
					lock (session.DiagnosticsLock)
					{
						session.SessionDiagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue--;
					}
				}

				OnAsyncRequestError(context, incoming, false, e); // always async case.
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginPublish");
			}
		}

		/// <summary>
		/// Completes a Publish request that BeginPublish left queued, using the error and
		/// callbackData it is given. If CompletePublish returns non-null, the counter is lowered
		/// and the response is sent with the caller's doNotBlockThread. A null return sends nothing
		/// and leaves the counter as it is.
		/// </summary>
		public void EndPublish(
			RequestContext          context,
			IEndpointIncomingRequest incoming,
			StatusCode               error,
			Object                   callbackData,
			Boolean                  doNotBlockThread)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> Server.EndPublish");
			var session = context.Session;

			try
			{
				// nothing to complete if the request was cancelled by the client.
				if (context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
				{
					// A request the client cancelled returns here without calling CompletePublish,
					// changing the counter or sending a response.
					return;
				}

				// Complete the Publish.
				if (SubscriptionManager.CompletePublish(context, incoming, error, callbackData) != null)
				{
					if (session != null)
					{
						lock (session.DiagnosticsLock)
						{
							session.SessionDiagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue--;
						}
					}

					OnAsyncRequestComplete(context, incoming, doNotBlockThread);
				}
			}
			catch (Exception e)
			{
				// As in BeginPublish, a failure lowers the queued counter once and reports the
				// error through OnAsyncRequestError.
				if (session != null)
				{
					lock (session.DiagnosticsLock)
					{
						session.SessionDiagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue--;
					}
				}

				OnAsyncRequestError(context, incoming, doNotBlockThread, e);
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndPublish");
			}
		}
		#endregion

		#region Asynchronous Service Request (internal implementation)
		/// <summary>
		/// Creates the requested monitored items in two phases. First, each item is classed as an
		/// event item or a data item, its handle is resolved, and one transaction is opened per
		/// IIOManager or IEventManager and reused for later items of the same manager. Second,
		/// items are created on the subscription, data items first, and each manager's transaction
		/// is finished. Failures are written into results at the item's index, and asynchronous
		/// outcomes are filled in by the two completion callbacks.
		/// </summary>
		private void BeginCreateMonitoredItems(IEndpointIncomingRequest incoming)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginCreateMonitoredItems");

			// There is no catch, so the parameter checks below and any ValidateRequest failure
			// propagate to the caller as exceptions.
			try
			{
				// get the request.
				var request = (CreateMonitoredItemsRequest)incoming.Request;

				// validate the parameters.
				if (request.ItemsToCreate == null || request.ItemsToCreate.Count == 0) throw new StatusException(StatusCodes.BadNothingToDo);
				// The enum is compared as int, so only Source through Neither inclusive pass, and
				// any other number sent by the client is rejected.
				if ((int)request.TimestampsToReturn < (int)TimestampsToReturn.Source || (int)request.TimestampsToReturn > (int)TimestampsToReturn.Neither) throw new StatusException(StatusCodes.BadTimestampsToReturnInvalid);
				// For example, with MaxMonitoredItemsPerCall set to 1000, a request with 1001
				// items is rejected before any handle is resolved.
				if (request.ItemsToCreate.Count > m_sessionLimits.MaxMonitoredItemsPerCall) throw new StatusException(StatusCodes.BadTooManyMonitoredItems);

				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", request.SubscriptionId); }
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("ItemsToCreate.Count={0}", request.ItemsToCreate.Count); }
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(new List<NodeId>(request.ItemsToCreate.Select(i => i.ItemToMonitor.NodeId).Distinct()))); }

				// validate request header.
				var context = ValidateRequest(request.RequestHeader, incoming, ServiceType.CreateMonitoredItems);

				// create list to hold results.
				MonitoredItemCreateResultCollection results = new MonitoredItemCreateResultCollection(request.ItemsToCreate.Count);

				// list for data monitored item operations.
				var dataOperations = new List<NodeAttributeOperationHandle>(request.ItemsToCreate.Count);

				// list for event monitored item operations.
				var eventOperations = new List<NotifierOperationHandle>();

				// dictionary of lock objects that need to be released.
				var dataLocks = new Dictionary<IIOManager, TransactionHandle>();
				var eventLocks = new Dictionary<IEventManager, TransactionHandle>();
				// The subscription is resolved once and stored in data, so the callbacks can
				// complete items on the same object.
				var subscription = SubscriptionManager.GetSubscription(context, request.SubscriptionId);

				// create callback data.
				var data = new CreateMonitoredItemsAsyncRequestData
				{
					Context = context,
					Incoming = incoming,
					Request = request,
					Subscription = subscription,
					Results = results,
					OperationCount = request.ItemsToCreate.Count
				};

				// no async calls pending if all monitored items are completed in this call.
				bool operationComplete = false;

				// create the monitored items.
				for (int ii = 0; ii < request.ItemsToCreate.Count; ii++)
				{
					// check if event monitored item.
					EventFilter filter = null;

					// Only a filter whose body is an EventFilter makes an event item; any other
					// filter, or none, leaves filter null and the item is handled as a data item.
					if (!ExtensionObject.IsNull(request.ItemsToCreate[ii].RequestedParameters.Filter))
					{
						filter = request.ItemsToCreate[ii].RequestedParameters.Filter.Body as EventFilter;
					}

					// process data monitored item.
					if (filter == null)
					{
						NodeAttributeHandle nodeHandle = null;

						// Resolves NodeId and AttributeId to a handle whose IIOManager serves the
						// node.
						StatusCode result = this.RootNodeManager.GetNodeHandle(
							context,
							request.ItemsToCreate[ii].ItemToMonitor.NodeId,
							request.ItemsToCreate[ii].ItemToMonitor.AttributeId,
							out nodeHandle);

						// report error.
						if (StatusCode.IsBad(result))
						{
							// Each error path appends exactly one result and the success path
							// appends null at the end, so results[ii] always belongs to item ii.
							// For example, items [data ok, unknown node, event ok] give [null,
							// Bad, null], with Index 0 in dataOperations and Index 2 in
							// eventOperations.
							lock (data)
							{
								results.Add(new MonitoredItemCreateResult() { StatusCode = result });
								// OperationComplete is called under the lock for each item settled
								// here; once any call returns true, the OR keeps operationComplete
								// true.
								operationComplete = data.OperationComplete() || operationComplete;
							}

							continue;
						}

						// get lock on node.
						TransactionHandle transaction = null;

						// Only the first item served by a manager opens a transaction, and later
						// items reuse it from dataLocks. The count passed is the whole request
						// size, and the callback and data are registered so asynchronous
						// completions reach OnCreateDataMonitoredItemComplete.
						if (!dataLocks.TryGetValue(nodeHandle.IOManager, out transaction))
						{
							result = nodeHandle.IOManager.BeginDataTransaction(
								context,
								(uint)request.ItemsToCreate.Count,
								0,
								request.TimestampsToReturn,
								TransactionType.CreateMonitoredItems,
								(StartDataMonitoringCompleteEventHandler)OnCreateDataMonitoredItemComplete,
								data,
								out transaction);

							// report error.
							if (StatusCode.IsBad(result))
							{
								lock (data)
								{
									results.Add(new MonitoredItemCreateResult() { StatusCode = result });
									operationComplete = data.OperationComplete() || operationComplete;
								}

								continue;
							}

							// Only successful transactions are stored, so after a failed
							// BeginDataTransaction the next item for the same manager tries again.
							dataLocks.Add(nodeHandle.IOManager, transaction);
						}

						// save operation.
						dataOperations.Add(new NodeAttributeOperationHandle(nodeHandle)
						{
							Index = ii,
							Transaction = transaction
						});
					}

					// process event monitored item.
					else
					{
						NotifierHandle nodeHandle = null;

						// Event items are resolved by NodeId alone, without an attribute.
						StatusCode result = this.RootNodeManager.GetNotifierHandle(
							context,
							request.ItemsToCreate[ii].ItemToMonitor.NodeId,
							out nodeHandle);

						// report error.
						if (StatusCode.IsBad(result))
						{
							lock (data)
							{
								results.Add(new MonitoredItemCreateResult() { StatusCode = result });
								operationComplete = data.OperationComplete() || operationComplete;
							}

							continue;
						}

						// get lock on node.
						TransactionHandle transaction = null;

						// Same per-manager transaction scheme as for data items, keyed by
						// IEventManager in eventLocks.
						if (!eventLocks.TryGetValue(nodeHandle.EventManager, out transaction))
						{
							result = nodeHandle.EventManager.BeginEventTransaction(
								context,
								(uint)request.ItemsToCreate.Count,
								TransactionType.CreateMonitoredItems,
								(StartEventMonitoringCompleteEventHandler)OnCreateEventMonitoredItemComplete,
								data,
								out transaction);

							// report error.
							if (StatusCode.IsBad(result))
							{
								lock (data)
								{
									results.Add(new MonitoredItemCreateResult() { StatusCode = result });
									operationComplete = data.OperationComplete() || operationComplete;
								}

								continue;
							}

							eventLocks.Add(nodeHandle.EventManager, transaction);
						}

						// save operation.
						eventOperations.Add(new NotifierOperationHandle(nodeHandle)
						{
							Index = ii,
							Transaction = transaction
						});
					}

					// Placeholder for an item whose outcome comes from the creation phase or a
					// callback.
					results.Add(null);
				}

				// create data monitored items.
				if (dataOperations.Count > 0)
				{
					// Each data item gets a new identifier from the shared m_nextId counter, and
					// nodeHandle.Index maps back to the requested item; a bad result overwrites
					// the null placeholder at that index.
					for (int ii = 0; ii < dataOperations.Count; ii++)
					{
						NodeAttributeOperationHandle nodeHandle = dataOperations[ii];

						StatusCode result = subscription.CreateDataMonitoredItem(
							context,
							request.TimestampsToReturn,
							nodeHandle,
							Utils.IncrementIdentifier(ref m_nextId),
							request.ItemsToCreate[nodeHandle.Index]);

						// report error.
						if (StatusCode.IsBad(result))
						{
							lock (data)
							{
								results[nodeHandle.Index] = new MonitoredItemCreateResult() { StatusCode = result };
								operationComplete = data.OperationComplete() || operationComplete;
							}
						}
					}
				}

				// end transaction.
				foreach (var item in dataLocks)
				{
					// Data transactions are finished only after every data item has been created,
					// and before any event item is created.
					item.Key.FinishDataTransaction(item.Value);
				}

				// create event monitored items.
				if (eventOperations.Count > 0)
				{
					// Event items follow the same pattern as data items but take no
					// TimestampsToReturn.
					for (int ii = 0; ii < eventOperations.Count; ii++)
					{
						NotifierOperationHandle nodeHandle = eventOperations[ii];

						StatusCode result = subscription.CreateEventMonitoredItem(
							context,
							nodeHandle,
							Utils.IncrementIdentifier(ref m_nextId),
							request.ItemsToCreate[nodeHandle.Index]);

						// report error.
						if (StatusCode.IsBad(result))
						{
							lock (data)
							{
								results[nodeHandle.Index] = new MonitoredItemCreateResult() { StatusCode = result };
								operationComplete = data.OperationComplete() || operationComplete;
							}
						}
					}
				}

				// end transaction.
				foreach (var item in eventLocks)
				{
					// Each event manager's transaction is finished once, after all event items
					// have been created.
					item.Key.FinishEventTransaction(item.Value);
				}

				// complete the operation if no async calls are pending.
				if (operationComplete)
				{
					// Runs on this thread only if some OperationComplete call in this method
					// returned true; otherwise a completion callback ends the request.
					EndCreateMonitoredItems(data, /*doNotBlockThread*/ false);
				}
			}

			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginCreateMonitoredItems");
			}
		}

		/// <summary>
		/// Called when the monitoring creation for a data item completes.
		/// </summary>
		private void OnCreateDataMonitoredItemComplete(
			NodeAttributeOperationHandle nodeHandle,
			Object                       callbackData,
			MonitoredItemHandle          itemHandle,
			DataMonitoringResult         result,
			Boolean                      doNotBlockThread)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnCreateDataMonitoredItemComplete");

			try
			{
				// callbackData is the object passed as data to BeginDataTransaction.
				var data = callbackData as CreateMonitoredItemsAsyncRequestData;
				var operationComplete = false;

				// The subscription turns the manager's DataMonitoringResult into the client-facing
				// result; this call runs outside the lock.
				MonitoredItemCreateResult itemResult = data.Subscription.CreateDataMonitoredItemComplete(data.Context, itemHandle, result);

				// mark node as complete.
				lock (callbackData)
				{
					// Locks the same object that BeginCreateMonitoredItems locks, so result writes
					// and OperationComplete calls from the callbacks and from the starting thread
					// never interleave.
					data.Results[nodeHandle.Index] = itemResult;
					operationComplete = data.OperationComplete() || operationComplete;
				}

				// check if all operations are complete.
				if (operationComplete)
				{
					// Only the call whose OperationComplete returned true ends the request, and
					// the caller's doNotBlockThread is passed through.
					EndCreateMonitoredItems(data, doNotBlockThread);
				}
			}
			catch (Exception e)
			{
				// Exceptions are traced and swallowed, so nothing is rethrown into the manager
				// that invoked the callback.
				TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCreateDataMonitoredItemComplete.");
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnCreateDataMonitoredItemComplete");
			}
		}

		/// <summary>
		/// Called when the monitoring creation for an event item completes.
		/// </summary>
		private void OnCreateEventMonitoredItemComplete(
			NotifierOperationHandle       nodeHandle,
			Object                        callbackData,
			MonitoredItemHandle           itemHandle,
			EventMonitoringResult         result,
			Boolean                       doNotBlockThread)
		{
			if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnCreateEventMonitoredItemComplete");

			try
			{
				// callbackData is the object passed as data to BeginEventTransaction.
				var data = callbackData as CreateMonitoredItemsAsyncRequestData;
				var operationComplete = false;

				MonitoredItemCreateResult itemResult = data.Subscription.CreateEventMonitoredItemComplete(data.Context, itemHandle, result);

				// mark node as complete.
				lock (callbackData)
				{
					// Same locking and index rule as in the data callback, so both callback kinds
					// write into one shared results list.
					data.Results[nodeHandle.Index] = itemResult;
					operationComplete = data.OperationComplete() || operationComplete;
				}

				// check if all operations are complete.
				if (operationComplete)
				{
					EndCreateMonitoredItems(data, doNotBlockThread);
				}
			}
			catch (Exception e)
			{
				// As with data items, errors are traced and not rethrown.
				TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCreateEventMonitoredItemComplete.");
			}
			finally
			{
				if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnCreateEventMonitoredItemComplete");
			}
		}
		#endregion
	}
}
