/*
 * Connects Aspose.Words save, load and warning events to an IConverterCallback that is set through
 * SetCallbackConverter. Until a receiver is set, image, document-part and warning events are
 * silently dropped, so it has to be set before the document is saved. Each saved image reports 10
 * units of progress and each saved document part reports 2. Warnings are passed on by their
 * description text only. Resource loading writes the URI to the console and keeps Aspose's default
 * loading behaviour.
 */
using Aspose.Words.Loading;
using Aspose.Words.Saving;
using System;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class CallbackHandler : IImageSavingCallback, IDocumentPartSavingCallback, Aspose.Words.IWarningCallback, IResourceLoadingCallback
    {
        /// <summary>
        /// Callback receiving forwarded infos from user code
        /// </summary>
        private IConverterCallback CallbackReceiver;

        void IImageSavingCallback.ImageSaving(Aspose.Words.Saving.ImageSavingArgs e)
        {
            if (CallbackReceiver != null)
            {
                CallbackReceiver.Done(10);
            }
        }

        ResourceLoadingAction IResourceLoadingCallback.ResourceLoading(ResourceLoadingArgs args)
        {
            Console.WriteLine("imageuri " + args.Uri);
            // Default lets Aspose load the resource itself; the handler only observes it.
            return ResourceLoadingAction.Default;
        }

        /// <summary>
        /// Sets the callback converter.
        /// </summary>
        /// <param name="callback">Callback.</param>
        public void SetCallbackConverter(IConverterCallback callback)
        {
            CallbackReceiver = callback;
        }

        /// <summary>
        /// Documents the part saving.
        /// </summary>
        /// <param name="args">Arguments.</param>
        public void DocumentPartSaving(DocumentPartSavingArgs args)
        {
            if (CallbackReceiver != null)
            {
                CallbackReceiver.Done(2);
            }

        }

        /// <summary>
        /// Warning
        /// </summary>
        /// <param name="info">Info.</param>
        public void Warning(Aspose.Words.WarningInfo info)
        {
            // Uses the same forwarding path as plain string warnings, so both kinds reach the
            // receiver's Warning in the same way.
            Warning(info.Description);
        }

        /// <summary>
        /// Warning
        /// </summary>
        /// <param name="info">Info.</param>
        public void Warning(string info)
        {
            if (CallbackReceiver != null)
            {
                CallbackReceiver.Warning(info);
            }
        }
    }


}
