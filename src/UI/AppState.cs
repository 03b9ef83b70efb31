/*
 * Holds the dictation UI's bindable state: pipeline stage, last and partial transcripts, status
 * and error text, audio level, active profile and formatting mode, and ready, developer-UI and
 * streaming flags. Every setter stores the value and raises PropertyChanged only when it differs
 * from the current one, passing the property name through CallerMemberName. Nothing here marshals
 * threads, so the event fires on whichever thread assigns the property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IceWhisper.Core.Models;
using IceWhisper.UI.Themes;
using IceWhisper.Core.Configuration;

namespace IceWhisper.UI;

public sealed class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// These initial values are what bound views show before the pipeline updates anything: idle,
    /// ready, and a status line prompting Shift+Caps.
    /// </summary>
    private PipelineState _pipelineState = PipelineState.Idle;
    private string _lastTranscription = "No transcription yet.";
    private string _statusText = "Ready. Hold Shift+Caps to dictate.";
    private string _partialTranscription = "";
    private float _audioLevel;
    private string _errorDetail = "";
    private string _diagnosticDetail = "";
    private string _activeProfileName = "Default";
    private string _effectiveFormattingMode = "Raw";
    private string _postProcessingStatus = "Awaiting dictation.";
    private bool _isReady = true;
    private bool _showDeveloperUi;
    private bool _isStreamingActive;

    public event PropertyChangedEventHandler? PropertyChanged;

    public PipelineState PipelineState
    {
        get => _pipelineState;
        set
        {
            // Skipping equal values keeps repeated identical assignments from refreshing bindings.
            if (_pipelineState == value)
            {
                return;
            }

            _pipelineState = value;
            OnPropertyChanged();
        }
    }

    public string LastTranscription
    {
        get => _lastTranscription;
        set
        {
            // String equality compares contents, so assigning an equal string built elsewhere also
            // raises nothing.
            if (_lastTranscription == value)
            {
                return;
            }

            _lastTranscription = value;
            OnPropertyChanged();
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (_statusText == value)
            {
                return;
            }

            _statusText = value;
            OnPropertyChanged();
        }
    }

    public string PartialTranscription
    {
        get => _partialTranscription;
        set
        {
            if (_partialTranscription == value)
            {
                return;
            }

            _partialTranscription = value;
            OnPropertyChanged();
        }
    }

    public float AudioLevel
    {
        get => _audioLevel;
        set
        {
            // Levels use a tolerance instead of exact equality. Going from 0.5 to 0.50005 (a
            // difference of 0.00005) raises nothing, while 0.5 to 0.5002 raises a change. This
            // thins out notifications for tiny fluctuations.
            if (Math.Abs(_audioLevel - value) < 0.0001f)
            {
                return;
            }

            _audioLevel = value;
            OnPropertyChanged();
        }
    }

    public string ErrorDetail
    {
        get => _errorDetail;
        set
        {
            if (_errorDetail == value)
            {
                return;
            }

            _errorDetail = value;
            OnPropertyChanged();
        }
    }

    public string DiagnosticDetail
    {
        get => _diagnosticDetail;
        set
        {
            if (_diagnosticDetail == value)
            {
                return;
            }

            _diagnosticDetail = value;
            OnPropertyChanged();
        }
    }

    public string ActiveProfileName
    {
        get => _activeProfileName;
        set
        {
            if (_activeProfileName == value)
            {
                return;
            }

            _activeProfileName = value;
            OnPropertyChanged();
        }
    }

    public string EffectiveFormattingMode
    {
        get => _effectiveFormattingMode;
        set
        {
            if (_effectiveFormattingMode == value)
            {
                return;
            }

            _effectiveFormattingMode = value;
            OnPropertyChanged();
        }
    }

    public string PostProcessingStatus
    {
        get => _postProcessingStatus;
        set
        {
            if (_postProcessingStatus == value)
            {
                return;
            }

            _postProcessingStatus = value;
            OnPropertyChanged();
        }
    }

    public bool IsReady
    {
        get => _isReady;
        set
        {
            if (_isReady == value)
            {
                return;
            }

            _isReady = value;
            OnPropertyChanged();
        }
    }

    public bool ShowDeveloperUi
    {
        get => _showDeveloperUi;
        set
        {
            if (_showDeveloperUi == value)
            {
                return;
            }

            _showDeveloperUi = value;
            OnPropertyChanged();
        }
    }

    public bool IsStreamingActive
    {
        get => _isStreamingActive;
        set
        {
            if (_isStreamingActive == value)
            {
                return;
            }

            _isStreamingActive = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the StatusText setter raises a
    /// change for "StatusText". With no subscribers, the null-conditional call does nothing.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
