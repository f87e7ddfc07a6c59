/*
 * Wraps an MVC action in an ambient TransactionScope that is kept in HttpContext.Items for the
 * request. OnActionExecuting opens the scope. OnActionExecuted completes it on success and then
 * always disposes it and removes the key.
 */
using RalreVel.Core.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Transactions;

namespace RalreVel.Core.DatabaseAccessor;

[AttributeUsage(AttributeTargets.Method)]
public class UnitOfWorkAttribute : ActionFilterAttribute
{
    private const string ScopeKey = "__UnitOfWork_TransactionScope__";

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // If a scope is already stored for this request, no second one is opened.
        if (context.HttpContext.Items.ContainsKey(ScopeKey))
        {
            base.OnActionExecuting(context);
            return;
        }

        // The scope runs at ReadCommitted with the maximum timeout. Its async flow lets the
        // ambient transaction follow the action across awaits.
        var scope = new TransactionScope(
            TransactionScopeOption.RequiresNew,
            new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = TransactionManager.MaximumTimeout
            },
             TransactionScopeAsyncFlowOption.Enabled);

        context.HttpContext.Items[ScopeKey] = scope;
        base.OnActionExecuting(context);
    }

    public override void OnActionExecuted(ActionExecutedContext context)
    {
        // Without a stored scope there is nothing to complete or dispose.
        if (context.HttpContext.Items[ScopeKey] is not TransactionScope scope)
        {
            base.OnActionExecuted(context);
            return;
        }

        bool rollbackTransaction = false;

        try
        {
            // When the action threw, or its result value is a ValidatedException or
            // ServiceErrorException, Complete is not called, so disposing the scope rolls the work back.
            if (context.Exception != null ||
                context.Result is ObjectResult objectResult &&
                objectResult.Value is ValidatedException or ServiceErrorException)
            {
                rollbackTransaction = true;
            }

            if (!rollbackTransaction)
            {
                scope.Complete();
            }
        }
        finally
        {
            // The finally block disposes the scope and clears the key even if Complete throws.
            scope.Dispose();
            context.HttpContext.Items.Remove(ScopeKey);
        }

        base.OnActionExecuted(context);
    }
}
