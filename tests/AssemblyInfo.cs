// The tests share the services .ci/run starts (the MongoDB stand-in, RabbitMQ), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
