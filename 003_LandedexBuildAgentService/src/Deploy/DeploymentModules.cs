/*
 * The deployment provider modules the agent loads. Each registers its provider keyed by its
 * lower-case name; the providers themselves come with the deployment work, and until then a
 * job that names one fails with "not registered".
 */

namespace Landedex.Deploy.Aws
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.Azure
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.BinTray
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.Ftp
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.GitHub
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.NuGet
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.Octopus
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.SqlDatabase
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.Webhook
{
    public class Module : Autofac.Module
    {
    }
}

namespace Landedex.Deploy.WebDeploy
{
    public class Module : Autofac.Module
    {
    }
}
