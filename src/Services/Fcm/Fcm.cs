/*
 * Creates the default Firebase app from a service-account key file and registers its messaging
 * client in Autofac as one shared instance.
 */
using Autofac;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Symero.Apart.Services.Common;

namespace Symero.Apart.Services.Fcm;

public static class Fcm
{
    public static void AddFcmService(this ContainerBuilder containerBuilder, FcmSettings fcmSettings)
    {
        // Relative paths resolve against the working directory, and Path.Combine returns an
        // absolute setting value unchanged.
        string serviceAccountPath =
            Path.Combine(Directory.GetCurrentDirectory(), fcmSettings.ServiceAccountPath);

        FirebaseApp.Create(new AppOptions
        {
            Credential = GoogleCredential.FromFile(serviceAccountPath)
        });

        containerBuilder.RegisterInstance(FirebaseMessaging.DefaultInstance).As<FirebaseMessaging>()
            .SingleInstance();
    }
}
