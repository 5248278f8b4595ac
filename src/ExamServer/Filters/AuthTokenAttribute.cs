/*
 * Marks a controller class or action method with a set of role names, passed as constructor
 * arguments and exposed through Roles.
 */
using System;

namespace IXRARIX.ExamServer.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class AuthTokenAttribute : Attribute
    {
        public string[] Roles { get; set; }

        public AuthTokenAttribute(params string[] scopes)
        {
            Roles = scopes;
        }
    }
}
