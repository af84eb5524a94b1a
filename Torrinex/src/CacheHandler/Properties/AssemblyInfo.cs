using System.Web;
using Torrinex.CacheHandler.Managers;

[assembly: PreApplicationStartMethod(typeof(ActivationManager), "Run")]
