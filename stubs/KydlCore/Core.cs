// Small working replacement for the KydlCore framework's core: features, commands, the
// operation pipeline and its responses, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    public enum ResponseStatus { Success, Rejected, Error }

    /// <summary>The answer of an operation: a value on success, a reason always.</summary>
    public sealed class OperationResponse<T>
    {
        private OperationResponse(ResponseStatus status, T value, string reason)
        {
            Status = status;
            Value = value;
            Reason = reason ?? string.Empty;
        }

        public ResponseStatus Status { get; }
        public T Value { get; }
        public string Reason { get; }
        public bool IsSuccess => Status == ResponseStatus.Success;

        public static OperationResponse<T> Success(T value, string reason = "ok") => new OperationResponse<T>(ResponseStatus.Success, value, reason);
        public static OperationResponse<T> Rejected(string reason) => new OperationResponse<T>(ResponseStatus.Rejected, default(T), reason);
        public static OperationResponse<T> Error(string reason) => new OperationResponse<T>(ResponseStatus.Error, default(T), reason);

        public override string ToString() => IsSuccess ? Status + " " + Value + " (" + Reason + ")" : Status + " (" + Reason + ")";
    }

    public sealed class ValidationResult
    {
        private ValidationResult(bool ok, string reason) { IsValid = ok; Reason = reason; }

        public bool IsValid { get; }
        public string Reason { get; }

        public static ValidationResult RejectUnless(bool condition, string reason) => new ValidationResult(condition, condition ? string.Empty : reason);
    }

    /// <summary>Runs every validation in the order added, then the decision; the first failed check rejects.</summary>
    public sealed class OperationPipeline<TInput, TResult>
    {
        private readonly string _name;
        private readonly Func<TInput, OperationResponse<TResult>> _decide;
        private readonly List<KeyValuePair<string, Func<TInput, ValidationResult>>> _checks = new List<KeyValuePair<string, Func<TInput, ValidationResult>>>();

        public OperationPipeline(string name, Func<TInput, OperationResponse<TResult>> decide)
        {
            _name = name;
            _decide = decide;
        }

        public Action<string> Trace { get; set; }

        public OperationPipeline<TInput, TResult> Validate(string label, Func<TInput, ValidationResult> rule)
        {
            _checks.Add(new KeyValuePair<string, Func<TInput, ValidationResult>>(label, rule));
            return this;
        }

        public OperationResponse<TResult> Run(TInput input)
        {
            OperationResponse<TResult> response;
            try
            {
                ValidationResult failed = _checks.Select(c => c.Value(input)).FirstOrDefault(r => !r.IsValid);
                response = failed != null ? OperationResponse<TResult>.Rejected(failed.Reason) : _decide(input);
            }
            catch (Exception e)
            {
                response = OperationResponse<TResult>.Error(e.GetType().Name + ": " + e.Message);
            }
            Trace?.Invoke(_name + ": " + response);
            return response;
        }
    }

    public interface ICommand<TResult>
    {
    }

    public interface ICommandHandler<TCommand, TResult> where TCommand : ICommand<TResult>
    {
        OperationResponse<TResult> Handle(TCommand command);
    }

    /// <summary>Hands each command to the one handler registered for its type.</summary>
    public sealed class CommandDispatcher
    {
        private readonly Dictionary<Type, Func<object, object>> _handlers = new Dictionary<Type, Func<object, object>>();
        private readonly Action<string> _trace;

        public CommandDispatcher(Action<string> trace) { _trace = trace; }

        public void Register<TCommand, TResult>(ICommandHandler<TCommand, TResult> handler) where TCommand : ICommand<TResult>
        {
            _handlers[typeof(TCommand)] = c => handler.Handle((TCommand)c);
        }

        public bool Unregister<TCommand>() => _handlers.Remove(typeof(TCommand));

        public OperationResponse<TResult> Dispatch<TResult>(ICommand<TResult> command)
        {
            if (command == null || !_handlers.TryGetValue(command.GetType(), out Func<object, object> handle))
            {
                return OperationResponse<TResult>.Error("no handler for " + (command == null ? "null" : command.GetType().Name));
            }
            OperationResponse<TResult> response = (OperationResponse<TResult>)handle(command);
            _trace?.Invoke("CommandDispatcher: " + command.GetType().Name + " - " + response);
            return response;
        }
    }

    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    /// <summary>The feature list: Refresh starts the enabled features and stops the rest.</summary>
    public sealed class FeatureRegistry
    {
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<string> _running = new HashSet<string>();
        private readonly Action<string> _trace;

        public FeatureRegistry(Action<string> trace) { _trace = trace; }

        public IEnumerable<IFeature> All => _features;
        public int Count => _features.Count;

        public bool IsRunning(string id) => _running.Contains(id);

        public OperationResponse<int> Add(IFeature feature)
        {
            if (feature == null) return OperationResponse<int>.Rejected("no feature");
            if (_features.Any(f => f.Id == feature.Id)) return OperationResponse<int>.Rejected("feature '" + feature.Id + "' is already added");
            _features.Add(feature);
            return OperationResponse<int>.Success(_features.Count, "added " + feature.Id);
        }

        public OperationResponse<int> Refresh()
        {
            List<string> failed = new List<string>();
            foreach (IFeature f in _features)
            {
                bool wanted = Safe(f, f.IsEnabled);
                if (wanted == _running.Contains(f.Id)) continue;
                if (!(wanted ? Safe(f, f.Start) : Safe(f, f.Stop))) { failed.Add(f.Id); continue; }
                if (wanted) _running.Add(f.Id); else _running.Remove(f.Id);
                _trace?.Invoke("FeatureRegistry: " + f.Id + (wanted ? " started" : " stopped"));
            }
            return failed.Count == 0
                ? OperationResponse<int>.Success(_running.Count, _running.Count + " running")
                : OperationResponse<int>.Rejected("failed to switch " + string.Join(", ", failed));
        }

        public OperationResponse<int> StopAll()
        {
            List<string> failed = new List<string>();
            foreach (IFeature f in _features.Where(f => _running.Contains(f.Id)).Reverse().ToList())
            {
                if (Safe(f, f.Stop)) _running.Remove(f.Id); else failed.Add(f.Id);
            }
            return failed.Count == 0 ? OperationResponse<int>.Success(0, "all stopped") : OperationResponse<int>.Rejected("failed to stop " + string.Join(", ", failed));
        }

        private bool Safe(IFeature f, Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) { _trace?.Invoke("FeatureRegistry: " + f.Id + " threw " + e); return false; }
        }
    }

    public interface IClock
    {
        float Now { get; }
    }

    public interface IOwnership
    {
        bool IsOwner { get; }
        long OwnerId { get; }
    }
}
