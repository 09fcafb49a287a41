/*
 * Waits for the presentation layer's initialization event, then builds the model presentation
 * objects once and wires them to the visualization API. It subscribes a single Bootstrap instance
 * as both filter and observer on the graphics event manager. When the matching event arrives, it
 * takes the API and scene state from the event's context, creates a ModelEventManager over the
 * same event source, and hands shared factories, repositories and helpers to the key generator,
 * the attribute registrar and the presentation handler. The handler objects are created and not
 * stored here.
 */
using Melmedex.Core.Events;
using Melmedex.Study.Geometry.ModelManagerService;
using Melmedex.Study.ModelManagerService.Application.Presentation;
using Melmedex.Study.Presentation.Events;
using Melmedex.Study.Presentation.Utility;
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Synchronize;
using Ans.Vis.Core.Topology;
using Ans.Vis.Core.Api;
using System;
using System.Collections.Generic;
using Melmedex.Study.Presentation.Geometry;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    internal class Bootstrap : IEventFilter, IEventObserver
    {
        private readonly IEventSubscriptionProvider _eventManager;

        public static void Initialize()
        {
            var eventSubscriptionProvider = GraphicsEventManager.Instance;
            var bootstrap = new Bootstrap(eventSubscriptionProvider);
            // The same object filters and observes, so only events passing IsMatch reach Receive.
            eventSubscriptionProvider.Subscribe(bootstrap, bootstrap);
        }

        private Bootstrap(IEventSubscriptionProvider eventManager)
        {
            _eventManager = eventManager;
        }

        bool IEventFilter.IsMatch(IEvent eventInformation)
        {
            // The match is an exact, case-sensitive comparison of the event name.
            return eventInformation.Name == "PresentationLayerInitialized";
        }

        void IEventObserver.Receive(IEvent eventInformation)
        {
            // The cast fails with an exception if the event data is some other type.
            var context =
                (IPresentationInitializationContext)
                eventInformation.GetData("PresentationInitializationContext");
            
            OnPresentationLayerInitialized(context);
            // Unsubscribing after setup means a repeated event of this name is ignored; if setup
            // throws, this line is not reached and the subscription stays.
            _eventManager.Unsubscribe(this);    // only need once.
        }

        private void OnPresentationLayerInitialized(IPresentationInitializationContext context)
        {
            IApi api           = context.Api;
            // One ModelEventManager is shared by the explode handler, bounding box cache,
            // registrar and presentation handler, so they all see the same model events.
            var modelEventManager    = new ModelEventManager(_eventManager);
            var representationFactory  = api.GetRepresentationFactory();
            var synchronizerFactory    = api.GetSynchronizerFactory();
            var topologyRepository     = api.GetTopologyRepository();
            var attributeRepository    = api.GetAttributeRepository(); 
            
            var modelExplodeHandler = new ModelExplodeHandler(synchronizerFactory, modelEventManager, context.SceneState);
            var baseColorRepository = new HACK_BaseColorRepository(synchronizerFactory);
            var cachingBoundingBoxProvider = new WorldDomainBoundingBoxCache(modelEventManager);

            // The key generator is registered before the registrar and handler are created, so it
            // is available once model events start reaching them.
            RegisterAttributeSetKeyGenerator(baseColorRepository, modelExplodeHandler, cachingBoundingBoxProvider);
            InstallAttributeRegistrars(topologyRepository, attributeRepository, modelEventManager);
            InstallPresentationHandlers(representationFactory, synchronizerFactory, modelEventManager, baseColorRepository);
        }

        private static void RegisterAttributeSetKeyGenerator(HACK_BaseColorRepository baseColorRepository, ModelExplodeHandler explodeHandler, IWorldDomainBoundingBoxProvider boundingBoxProvider)
        {
            AttributeSetKeyGeneratorRegistry.RegisterKeyGenerator(new AttributeSetKeyGenerator(baseColorRepository, explodeHandler, boundingBoxProvider));
        }

        private static void InstallAttributeRegistrars(ITopologyRepository topologyRepository,
		    IAttributeRepository attributeRepository,
		    ModelEventManager modelEventManager)
        {
            var supplierFactory = new SupplierFactory();
            // The instance is not kept here; its constructor subscribes it to modelEventManager.
            new AttributeRegistrar(modelEventManager,
                topologyRepository,
                attributeRepository,
                supplierFactory);
        }

        private static void InstallPresentationHandlers(IRepresentationFactory representationFactory,
	                                                    ISynchronizerFactory synchronizerFactory,
	                                                    ModelEventManager modelEventManager,
	                                                    HACK_BaseColorRepository baseColorRepository)
        {
            new ModelPresentationHandler(modelEventManager,
                representationFactory,
                synchronizerFactory, baseColorRepository);
        }
    }
}
